/*
 * Converts values between the service's HTTP enums and the OPC UA library's enums for message
 * security mode and user token type. Each method is a standalone switch with no shared state, so
 * they can be called in any order. For the four named members of each enum, converting a value one
 * way and back returns the original member. Values outside those members do not throw: security
 * modes fall back to Invalid and token types fall back to Anonymous.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.OpcClient.Errors;
using NationalInstruments.Skyline.OpcClient.Http;
using NationalInstruments.Skyline.OpcClient.Model;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using Opc.Ua;
using Opc.Ua.Client;

namespace NationalInstruments.Skyline.OpcClient
{
    public static class Utilities
    {
        /// <summary>
        /// Matches members by name, so the two enums' numeric values never need to line up.
        /// </summary>
        public static MessageSecurityMode ToOpcUASecurityModeEnum(SecurityModeEnum securityMode)
        {
            switch (securityMode)
            {
                case SecurityModeEnum.Invalid:
                    return MessageSecurityMode.Invalid;
                case SecurityModeEnum.None:
                    return MessageSecurityMode.None;
                case SecurityModeEnum.Sign:
                    return MessageSecurityMode.Sign;
                case SecurityModeEnum.SignAndEncrypt:
                    return MessageSecurityMode.SignAndEncrypt;
                // An undefined value, such as an out-of-range integer cast to the enum, becomes
                // Invalid.
                default:
                    return MessageSecurityMode.Invalid;
            }
        }

        /// <summary>
        /// The reverse of ToOpcUASecurityModeEnum, with the same Invalid fallback.
        /// </summary>
        public static SecurityModeEnum FromOpcUASecurityModeEnum(MessageSecurityMode messageSecurityModeEnum)
        {
            switch (messageSecurityModeEnum)
            {
                case MessageSecurityMode.Invalid:
                    return SecurityModeEnum.Invalid;
                case MessageSecurityMode.None:
                    return SecurityModeEnum.None;
                case MessageSecurityMode.Sign:
                    return SecurityModeEnum.Sign;
                case MessageSecurityMode.SignAndEncrypt:
                    return SecurityModeEnum.SignAndEncrypt;
                default:
                    return SecurityModeEnum.Invalid;
            }
        }

        public static UserTokenType ToOpcUAUserTokenTypeEnum(UserTokenTypeEnum tokenType)
        {
            switch (tokenType)
            {
                case UserTokenTypeEnum.Anonymous:
                    return UserTokenType.Anonymous;
                // The names differ only in casing: Username here, UserName in the library.
                case UserTokenTypeEnum.Username:
                    return UserTokenType.UserName;
                case UserTokenTypeEnum.Certificate:
                    return UserTokenType.Certificate;
                case UserTokenTypeEnum.Issuedtoken:
                    return UserTokenType.IssuedToken;
                // Unknown token types fall back to Anonymous, so callers cannot tell them apart
                // from a real Anonymous request.
                default:
                    return UserTokenType.Anonymous;

            }
        }

        public static UserTokenTypeEnum FromOpcUAUserTokenTypeEnum(UserTokenType opcTokenType)
        {
            switch (opcTokenType)
            {
                case UserTokenType.Anonymous:
                    return UserTokenTypeEnum.Anonymous;
                case UserTokenType.UserName:
                    return UserTokenTypeEnum.Username;
                case UserTokenType.Certificate:
                    return UserTokenTypeEnum.Certificate;
                case UserTokenType.IssuedToken:
                    return UserTokenTypeEnum.Issuedtoken;
                // Uses the same Anonymous fallback as the forward mapping.
                default:
                    return UserTokenTypeEnum.Anonymous;
            }
        }
    }
}

// Stand-in for a MongoDB server's SCRAM authentication: the server side of SCRAM-SHA-1 and
// SCRAM-SHA-256 (RFC 5802, RFC 7677) for the one configured user.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MongoServer
{
    /// <summary>One SCRAM conversation on one connection.</summary>
    internal sealed class ScramConversation
    {
        private static readonly byte[] Sha1Salt = RandomNumberGenerator.GetBytes(16);
        private static readonly byte[] Sha256Salt = RandomNumberGenerator.GetBytes(28);
        private readonly string _user;
        private readonly byte[] _password;
        private readonly HashAlgorithmName _hash;
        private readonly int _iterations;
        private string _clientFirst;
        private string _serverFirst;
        private string _nonce;

        /// <summary>Starts a conversation for SCRAM-SHA-1 or SCRAM-SHA-256.</summary>
        public ScramConversation(string mechanism, string user, string password)
        {
            _user = user;
            bool sha1 = mechanism == "SCRAM-SHA-1";
            // MongoDB digests the password for SCRAM-SHA-1: hex MD5 of "user:mongo:password".
            var secret = sha1 ? Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(user + ":mongo:" + password))) : password;
            // The SCRAM-SHA-256 password is used as given, without the SASLprep normalization
            // MongoDB applies, so a password that SASLprep changes will not verify.
            _password = Encoding.UTF8.GetBytes(secret);
            _hash = sha1 ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
            _iterations = sha1 ? 10000 : 15000;
        }

        /// <summary>True once the client's proof was right.</summary>
        public bool Verified { get; private set; }

        private byte[] Salt => _hash == HashAlgorithmName.SHA1 ? Sha1Salt : Sha256Salt;

        /// <summary>Answers "n,,n=user,r=nonce" with the server-first message; null if malformed.</summary>
        public string First(string clientFirst)
        {
            var clientNonce = Attribute(clientFirst, 'r');
            if (!clientFirst.StartsWith("n,,", StringComparison.Ordinal) || clientNonce == null)
            {
                return null;
            }
            _clientFirst = clientFirst;
            _nonce = clientNonce + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            _serverFirst = "r=" + _nonce + ",s=" + Convert.ToBase64String(Salt) + ",i=" + _iterations;
            return _serverFirst;
        }

        /// <summary>Checks "c=biws,r=nonce,p=proof"; the server-final message, or null if authentication fails.</summary>
        public string Final(string clientFinal)
        {
            int proofAt = clientFinal.IndexOf(",p=", StringComparison.Ordinal);
            var user = Attribute(_clientFirst ?? "", 'n')?.Replace("=2C", ",").Replace("=3D", "=");
            if (proofAt < 0 || user != _user || Attribute(clientFinal, 'c') != "biws" || Attribute(clientFinal, 'r') != _nonce)
            {
                return null;
            }
            var authMessage = Encoding.UTF8.GetBytes(_clientFirst.Substring(3) + "," + _serverFirst + "," + clientFinal.Substring(0, proofAt));
            var saltedPassword = Rfc2898DeriveBytes.Pbkdf2(_password, Salt, _iterations, _hash, _hash == HashAlgorithmName.SHA1 ? 20 : 32);
            var clientKey = Hmac(saltedPassword, Encoding.UTF8.GetBytes("Client Key"));
            var storedKey = CryptographicOperations.HashData(_hash, clientKey);
            var expected = Hmac(storedKey, authMessage).Zip(clientKey, (a, b) => (byte)(a ^ b)).ToArray();
            var proof = Encoding.ASCII.GetBytes(Convert.ToBase64String(expected));
            if (!CryptographicOperations.FixedTimeEquals(proof, Encoding.ASCII.GetBytes(clientFinal.Substring(proofAt + 3))))
            {
                return null;
            }
            Verified = true;
            return "v=" + Convert.ToBase64String(Hmac(Hmac(saltedPassword, Encoding.UTF8.GetBytes("Server Key")), authMessage));
        }

        private byte[] Hmac(byte[] key, byte[] data) => CryptographicOperations.HmacData(_hash, key, data);

        private static string Attribute(string message, char name) =>
            message.Split(',').FirstOrDefault(part => part.Length >= 2 && part[0] == name && part[1] == '=')?.Substring(2);
    }
}

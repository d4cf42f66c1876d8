using System.CodeDom.Compiler;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
    /// <summary>
    /// http handler for the OpcClient Web service
    /// </summary>
    [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
    internal class OpcClientHttpHandler : HttpHandler<IOpcClientWebService>
    {
        public OpcClientHttpHandler(MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, IOpcClientWebService target)
            : base(messageService, workSubscriber, instanceSubscriber, target)
        {
        }
    }
}

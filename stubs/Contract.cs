// Stand-in for the service's RPC contracts (Evritra.VantageService.Utilities.Contract). The service's
// RPC endpoint is not here: RpcClient appends each request as one line to
// %ProgramData%\Evritra\Vantage\Rpc\<endpointId>.log.
using System;
using System.IO;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract
{
    public class Request
    {
        public string Command { get; set; }

        public string Contract { get; set; }

        public string Payload { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this);
    }

    public class RpcClient
    {
        private readonly string endpointId;

        public RpcClient(string endpointId)
        {
            this.endpointId = endpointId;
        }

        public void MakeRequest(string json)
        {
            var folder = VantageConfigUtil.VantageRoot + "\\Rpc";
            Directory.CreateDirectory(folder);
            File.AppendAllText(folder + "\\" + endpointId + ".log", json + Environment.NewLine);
        }
    }
}

namespace Evritra.VantageService.Utilities.Contract.LocalConfig
{
    public class LocalSetting
    {
        public string Component { get; set; }

        public string Key { get; set; }

        public string UserName { get; set; }

        public string Value { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this);
    }
}

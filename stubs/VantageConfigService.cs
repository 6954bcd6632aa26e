// Stand-in for the service's configuration service (Evritra.Vantage.ConfigService), read from
// %ProgramData%\Evritra\Vantage\VantageServiceConfig.json: {"ApplicableAddins": [...], "InstallAddinList": [...]}.
using System;
using System.Collections.Generic;
using System.IO;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;

namespace Evritra.Vantage.ConfigService.ConfigService
{
    public class VantageServiceCloudConfig
    {
        public List<string> ApplicableAddins { get; set; }

        public List<string> InstallAddinList { get; set; }
    }

    public class VantageConfigService : IDisposable
    {
        private readonly VantageServiceCloudConfig config;

        public VantageConfigService()
        {
            var file = VantageConfigUtil.VantageRoot + "\\VantageServiceConfig.json";
            config = File.Exists(file)
                ? JsonConvert.DeserializeObject<VantageServiceCloudConfig>(File.ReadAllText(file))
                : new VantageServiceCloudConfig();
        }

        public List<string> GetApplicableAddins() => config.ApplicableAddins ?? new List<string>();

        public VantageServiceCloudConfig GetVantageServiceCloudConfig() => config;

        public void Dispose()
        {
        }
    }
}

/*
 * Reads and writes settings in appsettings.json beside the executable and picks
 * environment-specific values based on the "SelectedEnvironment" key. The static constructor loads
 * the file once into a shared IConfiguration that reloads on file changes. SaveSetting rewrites
 * the file and also sets the in-memory value, so later reads see it at once. The getters switch on
 * "Dev", "Test" and "Prod" and mostly fall back to the Test keys. The download code and user check
 * configuration pass through EncryptingService.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using PTGUI.Services;

namespace Calvoro.PT.GUI
{
    public static class AppConfigHelper
    {
        /// <summary>
        /// Shared by every getter; assigned once in the static constructor.
        /// </summary>
        private static IConfiguration config;

        static AppConfigHelper()
        {
            // With optional: false, Build throws when the file is missing, so the first use of the
            // class fails; reloadOnChange re-reads the file after outside edits.
            config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .Build();
        }

        /// <summary>
        /// Writes the key as a top-level property of the root object, always as a JSON string, then
        /// rewrites the whole file.
        /// </summary>
        public static void SaveSetting(string key, string value)
        {
            var filePath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The appsettings.json file was not found.");
            }

            var json = File.ReadAllText(filePath);

            // A root that is not a JSON object yields null here and leads to the exception below.
            var jsonObj = JsonNode.Parse(json) as JsonObject;

            if (jsonObj == null)
            {
                throw new InvalidOperationException("The appsettings.json file content is invalid.");
            }

            jsonObj[key] = value;

            // Setting the configuration too makes the new value readable at once, without waiting
            // for the file reload.
            config[key] = value;

            var options = new JsonSerializerOptions { WriteIndented = true };

            string jsonString = jsonObj.ToJsonString(options);
            File.WriteAllText(filePath, jsonString);
        }

        /// <summary>
        /// Returns the default only when the key is absent; a present value that is not "true" or
        /// "false" (any case) makes TryParse set false, e.g. "yes" gives false even with a default
        /// of true.
        /// </summary>
        public static bool GetBoolValueSetting(string key, bool defaulValue)
        {
            bool value = defaulValue;
            string? valueString = config[key];
            if (valueString != null)
            {
                bool.TryParse(valueString, out value);
            }

            return value;
        }

        public static string? GetValueSetting(string key)
        {
            return config[key];
        }

        /// <summary>
        /// A missing or unrecognised environment name falls back to the Test URL; the stored value
        /// is returned as is and is decrypted by callers.
        /// </summary>
        public static string GetAzureDownloadUrl() {
            var selectedEnv = GetValueSetting("SelectedEnvironment");
            if (selectedEnv != null)
            {
                switch (selectedEnv)
                {
                    case "Dev":
                        return GetValueSetting("DevAzureDownloadFunctionUrl");
                    case "Test":
                        return GetValueSetting("TestAzureDownloadFunctionUrl");
                    case "Prod":
                        return GetValueSetting("ProdAzureDownloadFunctionUrl");
                    default:
                        return GetValueSetting("TestAzureDownloadFunctionUrl");
                }
            }
            return GetValueSetting("TestAzureDownloadFunctionUrl");
        }

        /// <summary>
        /// Unlike the URL lookup, an unrecognised name such as "Staging" gives an empty string
        /// instead of the Test code.
        /// </summary>
        public static string? GetAzureDownloadFunctionCode() { 
            var selectedEnv = GetValueSetting("SelectedEnvironment");
            if (selectedEnv != null)
            {
                switch (selectedEnv)
                {
                    case "Dev":
                        return GetValueSetting("DevAzureDownloadFunctionCode");
                    case "Test":
                        return GetValueSetting("TestAzureDownloadFunctionCode");
                    case "Prod":
                        return GetValueSetting("ProdAzureDownloadFunctionCode");
                    default:
                        return string.Empty;
                }
            }
            // if its not configured its assumed to be Test environment
            return GetValueSetting("TestAzureDownloadFunctionCode");
        }

        /// <summary>
        /// The code is encrypted before storing; an empty environment counts as Test, and an
        /// unrecognised name writes nothing.
        /// </summary>
        public static void SaveAzureDownloadFunctionCode(string codeValue) {
            string encryptedCodeValue = EncryptingService.EncryptString(codeValue);

            var selectedEnv = GetValueSetting("SelectedEnvironment");
            if (string.IsNullOrEmpty(selectedEnv))
            {
                // by default Test if not configured
                selectedEnv = "Test";
            }

                switch (selectedEnv)
                {
                    case "Dev":
                        SaveSetting("DevAzureDownloadFunctionCode", encryptedCodeValue);
                        break;
                    case "Test":
                        SaveSetting("TestAzureDownloadFunctionCode", encryptedCodeValue);
                        break;
                    case "Prod":
                        SaveSetting("ProdAzureDownloadFunctionCode", encryptedCodeValue);
                        break;
                    default:
                        break;
                }
        }

        /// <summary>
        /// Decrypts the stored value for the active environment, using the Test key for a missing
        /// or unrecognised name.
        /// </summary>
        public static string? GetUserCheckConfiguration()
        {
            var selectedEnv = GetValueSetting("SelectedEnvironment");
            if (selectedEnv != null)
            {   
                switch (selectedEnv)
                {
                    case "Dev":
                        return EncryptingService.DecryptString(GetValueSetting("DevUserCheckConfiguration"));
                    case "Test":
                        return EncryptingService.DecryptString(GetValueSetting("TestUserCheckConfiguration"));
                    case "Prod":
                        return EncryptingService.DecryptString(GetValueSetting("ProdUserCheckConfiguration"));
                    default:
                        return EncryptingService.DecryptString(GetValueSetting("TestUserCheckConfiguration"));
                }
            }

            return EncryptingService.DecryptString(GetValueSetting("TestUserCheckConfiguration"));
        }


    }
}

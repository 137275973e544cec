using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Asks the licence server about the serial number of the plugin (setting SerialNumber) for the store's URL.
    /// The server's answers are not signed, so no answer registers the plugin or grants a trial:
    /// no serial number gives Unregistered, a refused one BadSerialNumber, any other outcome ContactToSupport.
    /// </summary>
    public class TestDataPlugin
    {
        #region Fields

        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private readonly List<string> _errors = new List<string>();
        private readonly StringBuilder _debug = new StringBuilder();

        private LicenseStatus? _status;
        private string _message;

        #endregion

        #region Ctor

        public TestDataPlugin()
        {
        }

        #endregion

        #region Utilities

        private class LicenceAnswer
        {
            [JsonProperty("valid")]
            public bool Valid { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Posts the serial number, store URL and system name to the licence server
        /// </summary>
        /// <param name="path">Path of the licence server's action</param>
        /// <returns>HTTP status code and the server's message; status code 0 when the server can't be reached</returns>
        private async Task<(HttpStatusCode statusCode, string message)> PostToLicenceServerAsync(string path, string serialNumber)
        {
            var settings = await EngineContext.Current.Resolve<ISettingService>().LoadSettingAsync<PayPalStandardProPaymentSettings>();
            var url = (settings.LicenseServerUrl ?? "").Trim().TrimEnd('/') + path;
            var body = JsonConvert.SerializeObject(new
            {
                serialNumber = serialNumber,
                storeUrl = await GetStoreUrlAsync(),
                systemName = PayPalStandardProDefaults.SystemName
            });

            _debug.AppendLine($"POST {url} {body}");
            try
            {
                using var response = await _httpClient.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
                var content = await response.Content.ReadAsStringAsync();
                _debug.AppendLine($"{(int)response.StatusCode} {content}");

                string message = null;
                try
                {
                    message = JsonConvert.DeserializeObject<LicenceAnswer>(content)?.Message;
                }
                catch (JsonException)
                {
                    //not a licence answer
                }

                return (response.StatusCode, message);
            }
            catch (Exception exc)
            {
                _debug.AppendLine(exc.Message);
                return (0, null);
            }
        }

        private async Task<string> GetSerialNumberAsync()
        {
            var settings = await EngineContext.Current.Resolve<ISettingService>().LoadSettingAsync<PayPalStandardProPaymentSettings>();
            return (settings.SerialNumber ?? "").Trim();
        }

        private LicenseStatus Status => _status ?? GetLicenseStatusAsync().GetAwaiter().GetResult();

        #endregion

        #region Methods

        /// <summary>
        /// Gets the licence status of the plugin (asks the licence server once per instance)
        /// </summary>
        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            if (_status.HasValue)
                return _status.Value;

            var serialNumber = await GetSerialNumberAsync();
            if (string.IsNullOrEmpty(serialNumber))
            {
                _status = LicenseStatus.Unregistered;
                _message = "The plugin is not registered: enter the serial number and save.";
                return _status.Value;
            }

            var (statusCode, message) = await PostToLicenceServerAsync("/api/licence/verify", serialNumber);
            if (statusCode == HttpStatusCode.Forbidden)
            {
                _status = LicenseStatus.BadSerialNumber;
                _message = "The licence server refused the serial number" + (string.IsNullOrEmpty(message) ? "." : ": " + message);
            }
            else
            {
                _status = LicenseStatus.ContactToSupport;
                _message = statusCode == 0
                    ? "The licence server could not be reached. Please contact support."
                    : $"The licence server gave no licence ({(int)statusCode}). Please contact support.";
            }

            return _status.Value;
        }

        /// <summary>
        /// Gets a message about the licence, or an empty string when there is nothing to say
        /// </summary>
        public async Task<string> GetMessageAboutLicenceAsync()
        {
            await GetLicenseStatusAsync();
            return _message ?? string.Empty;
        }

        /// <summary>
        /// Gets the URL of the current store
        /// </summary>
        public async Task<string> GetStoreUrlAsync()
        {
            var store = await EngineContext.Current.Resolve<IStoreContext>().GetCurrentStoreAsync();
            return store?.Url;
        }

        /// <summary>
        /// Gets the end of the trial period; null, as no trial is granted
        /// </summary>
        public DateTime? GetTrialPeriodEnd()
        {
            return null;
        }

        /// <summary>
        /// Asks the licence server again (e.g. after the serial number was saved)
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            _status = null;
            _message = null;
            await GetLicenseStatusAsync();
        }

        /// <summary>
        /// Asks the licence server to extend the trial period. No extension is granted: the server's refusal
        /// (or the reason the server could not be asked) is kept in the errors.
        /// </summary>
        /// <returns>False</returns>
        public async Task<bool> RenewTrialPeriodAsync()
        {
            var (statusCode, message) = await PostToLicenceServerAsync("/api/licence/trial", await GetSerialNumberAsync());
            if (statusCode == 0)
                _errors.Add("The licence server could not be reached. Please contact support.");
            else
                _errors.Add("The trial period was not extended" + (string.IsNullOrEmpty(message) ? $" ({(int)statusCode})." : ": " + message));

            return false;
        }

        /// <summary>
        /// Gets the requests and answers of the licence server
        /// </summary>
        public string GetDebug()
        {
            return _debug.ToString();
        }

        public bool HasErrors()
        {
            return _errors.Count > 0;
        }

        public IEnumerable<string> GetErrors()
        {
            return _errors;
        }

        #endregion

        #region Properties

        public bool IsExpired => Status == LicenseStatus.Expired || Status == LicenseStatus.TrialExpired;

        public bool IsRegisted => Status == LicenseStatus.Registered;

        #endregion
    }
}

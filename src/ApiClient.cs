/*
 * Client for the device API, with calls for activation, card scan and polling. Activate and scan
 * go through PostAsync, which posts a JSON-serialized dictionary and adds the X-License-Key header
 * when a key is given. PostAsync turns connection failures and non-success statuses into
 * ApiException, using the server's message field when there is one. Responses are parsed into
 * loosely typed dictionaries and copied into the result classes, with a default for each missing
 * or null field. PollAsync instead returns an all-false PollResult on a connection error, a
 * non-success status or an unparsable body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalriTec
{
    public class ApiException : Exception
    {
        public ApiException(string message)
            : base(message)
        {
        }
    }

    public class ActivateResult
    {
        public string CompanyName { get; set; }
        /// <summary>
        /// Only the number of entries in the response's personnel array is kept, not the entries
        /// themselves.
        /// </summary>
        public int PersonnelCount { get; set; }
        public string BgColor { get; set; }
        public string Announcement { get; set; }
        public string LogoUrl { get; set; }
    }

    public class ScanResult
    {
        public string PersonnelName { get; set; }
        public string Direction { get; set; }
        public DateTime LoggedAt { get; set; }
    }

    public class PollResult
    {
        public bool Restart { get; set; }
        public bool Update { get; set; }
        public string UpdateUrl { get; set; }
    }

    public class ApiClient
    {
        private readonly string _baseUrl;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public ApiClient(string baseUrl)
        {
            // Trimming a trailing slash keeps a base ending in / plus a path like /api/device/scan
            // from producing a double slash.
            _baseUrl = baseUrl.TrimEnd('/');
        }

        public async Task<ActivateResult> ActivateAsync(string licenseKey, string deviceName)
        {
            var payload = new Dictionary<string, object>
            {
                { "license_key", licenseKey },
                { "device_name", deviceName },
                { "device_fingerprint", Environment.MachineName }
            };

            // Activation passes no key, so PostAsync adds no X-License-Key header, and the key
            // travels in the body instead.
            var body = await PostAsync("/api/device/activate", payload, null);

            // The as casts turn a section of the wrong shape into null, so a malformed response
            // yields the defaults below: an empty company name, zero personnel and null settings
            // values.
            var company = body.ContainsKey("company") ? body["company"] as Dictionary<string, object> : null;
            var personnel = body.ContainsKey("personnel") ? body["personnel"] as object[] : null;
            var settings = body.ContainsKey("settings") ? body["settings"] as Dictionary<string, object> : null;

            return new ActivateResult
            {
                CompanyName = company != null && company.ContainsKey("name") && company["name"] != null
                    ? company["name"].ToString()
                    : "",
                PersonnelCount = personnel != null
                    ? personnel.Length
                    : 0,
                BgColor = settings != null && settings.ContainsKey("bg_color") &&
                          settings["bg_color"] != null
                    ? settings["bg_color"].ToString()
                    : null,
                Announcement = settings != null && settings.ContainsKey("announcement") &&
                               settings["announcement"] != null
                    ? settings["announcement"].ToString()
                    : null,
                LogoUrl = settings != null && settings.ContainsKey("logo_url") &&
                          settings["logo_url"] != null
                    ? settings["logo_url"].ToString()
                    : null
            };
        }

        public async Task<ScanResult> ScanAsync(string licenseKey, string cardUid)
        {
            var payload = new Dictionary<string, object>
            {
                { "card_uid", cardUid }
            };

            // Unlike activation, the key goes only in the header, and the body holds just the card
            // UID.
            var body = await PostAsync("/api/device/scan", payload, licenseKey);

            DateTime loggedAt;
            // The result of TryParse is ignored on purpose. A missing, null or unparsable time leaves
            // default(DateTime), which is replaced with DateTime.Now below.
            DateTime.TryParse(body.ContainsKey("logged_at") && body["logged_at"] != null ? body["logged_at"].ToString() : null, out loggedAt);

            return new ScanResult
            {
                PersonnelName = body.ContainsKey("personnel_name") && body["personnel_name"] != null ? body["personnel_name"].ToString() : "",
                Direction = body.ContainsKey("direction") && body["direction"] != null ? body["direction"].ToString() : "",
                LoggedAt = loggedAt == default(DateTime) ? DateTime.Now : loggedAt.ToLocalTime()
            };
        }

        public async Task<PollResult> PollAsync(string licenseKey)
        {
            var result = new PollResult();

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(15);
                client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                client.DefaultRequestHeaders.Add("X-License-Key", licenseKey);

                HttpResponseMessage response;
                try
                {
                    // Timeouts and network errors are swallowed here, so polling just reports
                    // nothing to do.
                    response = await client.GetAsync(_baseUrl + "/api/device/poll");
                }
                catch (Exception)
                {
                    return result;
                }

                if (!response.IsSuccessStatusCode)
                {
                    return result;
                }

                var bodyJson = await response.Content.ReadAsStringAsync();
                var body = ParseBody(bodyJson);
                if (body == null)
                {
                    return result;
                }

                return new PollResult
                {
                    Restart = body.ContainsKey("restart") && Convert.ToBoolean(body["restart"]),
                    Update = body.ContainsKey("update") && Convert.ToBoolean(body["update"]),
                    UpdateUrl = body.ContainsKey("update_url") && body["update_url"] != null
                        ? body["update_url"].ToString()
                        : null
                };
            }
        }

        private async Task<Dictionary<string, object>> PostAsync(string path, object payload, string licenseKey)
        {
            using (var client = new HttpClient())
            {
                // A request taking longer than 15 seconds is cancelled, and that exception is
                // reported below as a connection failure.
                client.Timeout = TimeSpan.FromSeconds(15);
                var content = new StringContent(_serializer.Serialize(payload), Encoding.UTF8, "application/json");
                client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                if (!string.IsNullOrEmpty(licenseKey))
                {
                    client.DefaultRequestHeaders.Add("X-License-Key", licenseKey);
                }

                HttpResponseMessage response;
                try
                {
                    response = await client.PostAsync(_baseUrl + path, content);
                }
                catch (Exception)
                {
                    throw new ApiException("Sunucuya bağlanılamadı. İnternet bağlantısını kontrol edin.");
                }

                // The body is read before the status check so that an error response can supply
                // the message for ApiException.
                var bodyJson = await response.Content.ReadAsStringAsync();
                var body = ParseBody(bodyJson);

                if (!response.IsSuccessStatusCode)
                {
                    // For example, a 404 whose body is not JSON or has no message field gives the
                    // fallback text ending in (404).
                    throw new ApiException(body != null && body.ContainsKey("message") && body["message"] != null
                        ? body["message"].ToString()
                        : "İşlem başarısız (" + (int)response.StatusCode + ").");
                }

                // A successful but empty or unparsable body becomes an empty dictionary, so the
                // callers' ContainsKey checks fall back to their defaults instead of failing on
                // null.
                return body ?? new Dictionary<string, object>();
            }
        }

        private Dictionary<string, object> ParseBody(string body)
        {
            try
            {
                // Any parse failure, including JSON whose top level is not an object, becomes null
                // for the callers to handle.
                return _serializer.Deserialize<Dictionary<string, object>>(body);
            }
            catch
            {
                return null;
            }
        }
    }
}

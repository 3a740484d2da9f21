/*
 * Every request is built by Send, which resolves the path against CloudBaseUrl, adds the token
 * TokenStore holds as a "Token" Authorization header and sends any body as JSON. Reads go Get →
 * Read → Send: a 404 becomes null and other failures throw CloudErrorException. Changes go through
 * Write, whose upload flag decides between MeasurementUploadException and CloudErrorException;
 * Login, RefreshToken and DeleteMeasurementSessions check their responses themselves. Login and
 * RefreshToken store the token that each later Send reads again, so calls made before a login go
 * out without an Authorization header. ErrorMessage turns every refused response into the text
 * that is logged or thrown.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using torvebex.Cloud.CloudModels;
using torvebex.Database;
using torvebex.Models;

namespace torvebex.Cloud
{
    /// <summary>
    /// Client of the cloud: sign-in, data sync, device registration, update checks and the uploads, edits and
    /// deletes of sessions and corrections. Every call goes to AppSettings.CloudBaseUrl and carries the token
    /// kept by TokenStore.
    /// </summary>
    public class CloudService : ICloudService
    {
        /// <summary>
        /// One HttpClient serves all instances; when the 30-second timeout passes, the call fails
        /// with TaskCanceledException, which every catch filter here treats like a network failure.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Used only for the session upload, so C# property names come out in snake_case (ScansJson
        /// becomes scans_json, which the upload then removes); the other bodies are anonymous
        /// objects or JObjects that already carry the cloud's names.
        /// </summary>
        private static readonly JsonSerializer SnakeCase = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() }
        });
        private readonly ILoggerService _logger;
        private readonly AppSettings _settings;
        /// <summary>
        /// Each CloudService has its own TokenStore, but Send, Login, Logout and RefreshToken all
        /// go through this one.
        /// </summary>
        private readonly TokenStore _tokenStore = new TokenStore();

        /// <summary>
        /// Raised with the number of items (sessions or corrections) each upload has sent.
        /// </summary>
        public event Action<int>? ItemsUploaded;

        public CloudService(ILoggerService logger, AppSettings settings)
        {
            _logger = logger;
            _settings = settings;
        }

        public bool IsLoggedIn()
        {
            // True only means a token is stored; whether the cloud still accepts it is not
            // checked.
            return _tokenStore.LoadToken() != null;
        }

        /// <summary>
        /// The cloud counts as reachable when its host accepts a connection within three seconds.
        /// </summary>
        public bool IsInternetAvailable()
        {
            var address = new Uri(_settings.CloudBaseUrl);
            try
            {
                using var client = new TcpClient();
                // Wait returns false when the connection is not made within three seconds; a
                // refused connection surfaces as an AggregateException from Wait, and
                // GetBaseException gets at the socket error inside it for the log.
                return client.ConnectAsync(address.Host, address.Port).Wait(TimeSpan.FromSeconds(3)) && client.Connected;
            }
            catch (Exception e)
            {
                _logger.LogInfo($"Cloud not reachable: {e.GetBaseException().Message}");
                return false;
            }
        }

        public async Task<(bool, string)> Login(string email, string password)
        {
            _logger.LogDebug("Login");
            try
            {
                // If an older token is still stored, Send adds it to this request as well.
                using var response = await Send(HttpMethod.Post, "api/auth/login", new { email, password }).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // A refused login is returned as a message instead of thrown; exceptions other
                    // than the two caught below, such as a JSON error in the body, still
                    // propagate.
                    return (false, ErrorMessage(response, text));
                }
                var auth = JsonConvert.DeserializeObject<AuthResponse>(text)!;
                _tokenStore.SaveToken(auth.token);
                // Kept for the user parameters written to the analyser's audit log
                _settings.UserId = auth.id;
                // Each assignment rewrites settings.json at once, because AppSettings saves on
                // every set.
                _settings.UserPasswordChangedAt = auth.password_changed_at;
                return (true, "");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                _logger.LogError($"Login failed: {e.Message}");
                return (false, e.Message);
            }
        }

        public void Logout()
        {
            _logger.LogDebug("Logout");
            // Only the local token goes; the cloud is not called, and UserId and
            // UserPasswordChangedAt stay in the settings.
            _tokenStore.DeleteToken();
        }

        /// <summary>
        /// Swaps the kept token for a new one. A refused token throws CloudTokenRefreshException; when the cloud
        /// cannot be reached or fails otherwise, the kept token stays in use.
        /// </summary>
        public async Task RefreshToken()
        {
            _logger.LogDebug("RefreshToken");
            try
            {
                // The body is an empty JSON object; the cloud checks the current token from the
                // Authorization header.
                using var response = await Send(HttpMethod.Post, "api/auth/refresh", new { }).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // 401 or 403 means the token itself is refused; the exception is neither of the
                // two caught types, so it reaches the caller, and the stored token is not deleted
                // here.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    throw new CloudTokenRefreshException(ErrorMessage(response, text));
                }
                // Any other failing status is only logged, and the old token stays.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError($"Token refresh failed: {ErrorMessage(response, text)}");
                    return;
                }
                _tokenStore.SaveToken(JsonConvert.DeserializeObject<AuthResponse>(text)!.token);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                _logger.LogError($"Token refresh failed: {e.Message}");
            }
        }

        public async Task RegisterDevice(int serialNumber)
        {
            _logger.LogDebug($"RegisterDevice: {serialNumber}");
            // With upload false, a refusal throws CloudErrorException rather than
            // MeasurementUploadException.
            await Write(HttpMethod.Post, "api/devices", new { serial_number = serialNumber }, false).ConfigureAwait(false);
        }

        public Task<List<CloudCalibration>?> GetCalibrations()
        {
            return Get<List<CloudCalibration>>("api/calibrations");
        }

        public Task<List<DeviceResponse>?> GetAccountDevices()
        {
            return Get<List<DeviceResponse>>("api/devices");
        }

        public Task<string?> GetSettingsForCalibration(string calibrationUuid)
        {
            // The uuid is escaped because it is text; serial numbers are numbers and go into paths
            // as they are.
            return Read($"api/calibrations/{Uri.EscapeDataString(calibrationUuid)}/settings");
        }

        public Task<string?> GetSettingsForDevice(long serialNumber)
        {
            return Read($"api/devices/{serialNumber}/settings");
        }

        public Task<List<CombinedCorrectionsResult>?> GetCombinedDeviceCorrectionsForDevice(long serialNumber)
        {
            return Get<List<CombinedCorrectionsResult>>($"api/devices/{serialNumber}/combined-corrections");
        }

        public Task<DeviceConfiguration?> GetDeviceConfiguration(int serialNumber)
        {
            return Get<DeviceConfiguration>($"api/devices/{serialNumber}/configuration");
        }

        public Task<BenchtopUpdateResponse?> GetLatestBenchTopVersion()
        {
            return Get<BenchtopUpdateResponse>("api/benchtop/latest");
        }

        /// <summary>
        /// The kind of the cloud's latest edit for the device ("calibration", "device_correction", ...) when it is
        /// newer than the last sync (or there was none), else null.
        /// </summary>
        public async Task<string?> IsUpdatesAvailable(string? lastSyncTime, string serial)
        {
            // An empty serial gives no query; otherwise it is escaped, e.g. "A 1" becomes
            // "?serial_number=A%201".
            var query = string.IsNullOrEmpty(serial) ? "" : $"?serial_number={Uri.EscapeDataString(serial)}";
            var update = await Get<CloudSettingsUpdateResponse>("api/updates" + query).ConfigureAwait(false);
            if (update?.Date == null)
            {
                return null;
            }
            // RoundtripKind keeps a trailing "Z" as UTC, so ToUniversalTime does not shift it,
            // while a string without an offset is taken as local time. An edit at or before the
            // last sync gives null; a lastSyncTime that does not parse counts as no sync, so
            // LatestEdit is returned. An update.Date that does not parse throws FormatException.
            if (lastSyncTime != null &&
                DateTime.TryParse(lastSyncTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastSync) &&
                DateTime.Parse(update.Date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime() <= lastSync.ToUniversalTime())
            {
                return null;
            }
            return update.LatestEdit;
        }

        public async Task<DeviceCorrectionResult?> GetDeviceCorrectionsForDevice(int serialNumber, string? calibrationUuid)
        {
            var query = calibrationUuid == null ? "" : $"?calibration={Uri.EscapeDataString(calibrationUuid)}";
            // Get gives null on a 404, and so does this method.
            var response = await Get<DeviceCorrectionResponse>($"api/devices/{serialNumber}/corrections{query}").ConfigureAwait(false);
            return response?.device_correction;
        }

        /// <summary>
        /// Uploads a correction entered in the IBA settings for the device and calibration.
        /// </summary>
        public async Task UploadDeviceCorrectionToCloud(DeviceCorrectionResult correction, int serialNumber, string? calibrationUuid)
        {
            _logger.LogDebug($"UploadDeviceCorrectionToCloud: {serialNumber} {calibrationUuid}");
            // FromObject uses the default naming here, so DeviceCorrectionResult's property names
            // go out as declared; a null calibrationUuid is sent as a JSON null calibration.
            var body = JObject.FromObject(correction);
            body["calibration"] = calibrationUuid;
            // Unlike the overload below, this one uses upload false and does not raise
            // ItemsUploaded.
            await Write(HttpMethod.Post, $"api/devices/{serialNumber}/corrections", body, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Uploads a correction kept in the local database while offline.
        /// </summary>
        public async Task UploadDeviceCorrectionToCloud(DeviceCorrection correction)
        {
            _logger.LogDebug($"UploadDeviceCorrectionToCloud: {correction.Uuid}");
            // Each field is mapped by hand to the cloud's snake_case name, so a field added to
            // DeviceCorrection is not sent until it is added here too.
            var body = new
            {
                uuid = correction.Uuid,
                calibration = correction.Calibration,
                type = correction.Type,
                created_at = correction.CreatedAt,
                is_area_correction_enabled = correction.IsAreaCorrectionEnabled,
                protein_percentage_offset = correction.ProteinPercentageOffset,
                protein_percentage_slope = correction.ProteinPercentageSlope,
                protein_mg_offset = correction.ProteinMgOffset,
                protein_mg_slope = correction.ProteinMgSlope,
                moisture_percentage_offset = correction.MoisturePercentageOffset,
                moisture_percentage_slope = correction.MoisturePercentageSlope,
                moisture_mg_offset = correction.MoistureMgOffset,
                moisture_mg_slope = correction.MoistureMgSlope,
                carbohydrate_mg_offset = correction.CarbohydrateMgOffset,
                carbohydrate_mg_slope = correction.CarbohydrateMgSlope,
                oil_percentage_offset = correction.OilPercentageOffset,
                oil_percentage_slope = correction.OilPercentageSlope,
                oil_mg_offset = correction.OilMgOffset,
                oil_mg_slope = correction.OilMgSlope,
                gluten_iso_offset = correction.GlutenIsoOffset,
                gluten_gost_offset = correction.GlutenGostOffset
            };
            await Write(HttpMethod.Post, $"api/devices/{correction.SerialNumber}/corrections", body, true).ConfigureAwait(false);
            // Reached only when Write returned, so a refused or failed upload does not count.
            ItemsUploaded?.Invoke(1);
        }

        /// <summary>
        /// Uploads a session with its dark, reference and sample measurements; a refusal throws
        /// MeasurementUploadException with the cloud's message.
        /// </summary>
        public async Task UploadLabSessionWithAllMeasurements(MeasurementSession session, List<Measurement> measurements)
        {
            _logger.LogDebug($"UploadLabSessionWithAllMeasurements: {session.Uuid} ({measurements.Count} measurements)");
            // The session and its measurements are serialized with the snake_case serializer, and
            // the measurements are nested under "measurements".
            var body = JObject.FromObject(session, SnakeCase);
            var measurementsJson = JArray.FromObject(measurements, SnakeCase);
            foreach (var measurement in measurementsJson.Children<JObject>())
            {
                // The scans go as they are; their JSON copy only serves the local database
                measurement.Remove("scans_json");
            }
            body["measurements"] = measurementsJson;
            // A refusal by the cloud throws MeasurementUploadException with true as its second
            // argument, a network failure or timeout with false, so callers can tell the two
            // apart.
            var text = await Write(HttpMethod.Post, "api/sessions", body, true).ConfigureAwait(false);
            // The answer is used only for this log line; the null-conditionals let a body without
            // these fields log empty values.
            var response = JsonConvert.DeserializeObject<LabSessionUploadResponse>(text);
            _logger.LogDebug($"Uploaded session {response?.MeasurementSessionUuid} with {response?.SampleMeasurementUuids?.Count} samples");
            // The whole session counts as one item, however many measurements it holds.
            ItemsUploaded?.Invoke(1);
        }

        public async Task PatchMeasurementSession(string uuid, string name, string? notes, double? hectolitre)
        {
            _logger.LogDebug($"PatchMeasurementSession: {uuid}");
            // All three fields are sent; null notes or hectolitre go as JSON nulls, since
            // JsonConvert writes nulls by default.
            await Write(HttpMethod.Patch, $"api/sessions/{Uri.EscapeDataString(uuid)}", new { name, notes, hectolitre }, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the sessions from the cloud; one the cloud no longer has counts as deleted.
        /// </summary>
        public async Task DeleteMeasurementSessions(List<string> uuids)
        {
            // Deletes run one after another; the first failure throws, so later uuids are not
            // tried while earlier ones are already gone.
            foreach (var uuid in uuids)
            {
                _logger.LogDebug($"DeleteMeasurementSession: {uuid}");
                try
                {
                    using var response = await Send(HttpMethod.Delete, $"api/sessions/{Uri.EscapeDataString(uuid)}").ConfigureAwait(false);
                    // A 404 passes because the session is already gone from the cloud.
                    if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
                    {
                        throw new CloudErrorException(ErrorMessage(response, await response.Content.ReadAsStringAsync().ConfigureAwait(false)));
                    }
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
                {
                    throw new CloudErrorException(e.Message);
                }
            }
        }

        private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body = null)
        {
            using var request = new HttpRequestMessage(method, new Uri(new Uri(_settings.CloudBaseUrl), path));
            // The token is read for each request, so a refresh or logout affects the very next
            // call.
            var token = _tokenStore.LoadToken();
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Token", token);
            }
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            // By default SendAsync buffers the whole body, so callers can still read the content
            // after this request is disposed; callers dispose the response.
            return await Client.SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// The body of a GET, or null when the cloud has no such item; other failures throw CloudErrorException.
        /// </summary>
        private async Task<string?> Read(string path)
        {
            try
            {
                using var response = await Send(HttpMethod.Get, path).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body is read before the status check so it is available for ErrorMessage; a
                // 404 is logged as an error but only yields null.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.LogError($"Not found in the cloud: {path}");
                    return null;
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new CloudErrorException(ErrorMessage(response, text));
                }
                return text;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                throw new CloudErrorException(e.Message);
            }
        }

        private async Task<T?> Get<T>(string path) where T : class
        {
            var text = await Read(path).ConfigureAwait(false);
            // Deserializing happens outside Read's try, so a body that is not valid JSON throws a
            // JsonException that is not wrapped in CloudErrorException.
            return text == null ? null : JsonConvert.DeserializeObject<T>(text);
        }

        /// <summary>
        /// Sends a change and returns the answer's body. A refusal throws with the cloud's message:
        /// MeasurementUploadException (a server error) for uploads, else CloudErrorException.
        /// </summary>
        private async Task<string> Write(HttpMethod method, string path, object body, bool upload)
        {
            try
            {
                using var response = await Send(method, path, body).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return text;
                }
                // Every refusal is logged here with its method and path before the throw.
                var message = ErrorMessage(response, text);
                _logger.LogError($"Cloud refused {method} {path}: {message}");
                throw upload ? new MeasurementUploadException(message, true) : new CloudErrorException(message);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // Network failures and timeouts take the same path as refusals, but with false for
                // uploads, as no server answer exists.
                throw upload ? new MeasurementUploadException(e.Message, false) : new CloudErrorException(e.Message);
            }
        }

        /// <summary>
        /// The cloud's own message (non_field_errors or detail), else the status.
        /// </summary>
        private static string ErrorMessage(HttpResponseMessage response, string text)
        {
            try
            {
                // A body that is not JSON, such as an HTML error page, throws JsonReaderException
                // and falls through to the status, e.g. "502 Bad Gateway".
                var json = JToken.Parse(text);
                // non_field_errors is tried first and only its first entry is used; e.g.
                // {"detail":"Invalid token."} gives "Invalid token.".
                var message = json.SelectToken("non_field_errors[0]") ?? json.SelectToken("detail");
                if (message != null)
                {
                    return message.ToString();
                }
            }
            catch (JsonReaderException)
            {
            }
            return $"{(int)response.StatusCode} {response.ReasonPhrase}";
        }
    }
}

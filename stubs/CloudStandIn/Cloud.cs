// Stand-in for the maker's cloud (see Program.cs): the account's data and what the routes do with it.
using System.Text.Json.Nodes;

namespace CloudStandIn
{
    public class Cloud
    {
        private readonly object _lock = new();
        private readonly string _email;
        private readonly string _password;
        private readonly string _dataFolder;
        private readonly Dictionary<string, string> _tokens = new();
        private readonly JsonArray _devices;
        private readonly JsonObject _registration;
        private readonly Dictionary<string, JsonObject> _sessions = new();
        private readonly Dictionary<long, List<JsonObject>> _corrections = new();
        private readonly Dictionary<long, JsonObject> _deviceEdits = new();

        public Cloud(string dataFolder, string email, string password)
        {
            _dataFolder = dataFolder;
            _email = email;
            _password = password;
            var devices = Read("devices.json").AsObject();
            _devices = devices["devices"]!.AsArray();
            _registration = devices["registration"]!.AsObject();
        }

        private JsonNode Read(string fileName)
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(_dataFolder, fileName)))!;
        }

        private static IResult Error(string message, int statusCode = 400)
        {
            return Results.Json(new JsonObject { ["non_field_errors"] = new JsonArray(message) }, statusCode: statusCode);
        }

        public static string? TokenOf(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Token ") ? header["Token ".Length..] : null;
        }

        public bool IsTokenValid(string? token)
        {
            lock (_lock)
            {
                return token != null && _tokens.ContainsKey(token);
            }
        }

        private string NewToken()
        {
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = _email;
            return token;
        }

        public IResult Login(string? email, string? password)
        {
            if (!string.Equals(email, _email, StringComparison.OrdinalIgnoreCase) || password != _password)
            {
                return Error("Unable to log in with provided credentials.");
            }
            lock (_lock)
            {
                return Results.Json(new JsonObject { ["token"] = NewToken(), ["id"] = 1, ["password_changed_at"] = null });
            }
        }

        /// <summary>Swaps a valid token for a new one; the old one stops working.</summary>
        public IResult Refresh(string? token)
        {
            lock (_lock)
            {
                if (token == null || !_tokens.Remove(token))
                {
                    return Results.Json(new JsonObject { ["detail"] = "Invalid token." }, statusCode: 401);
                }
                return Results.Json(new JsonObject { ["token"] = NewToken(), ["id"] = 1, ["password_changed_at"] = null });
            }
        }

        public IResult LatestVersion(HttpRequest request)
        {
            var version = Read("latest_version.json").AsObject();
            var baseUrl = $"{request.Scheme}://{request.Host}/downloads/";
            foreach (var key in new[] { "installer_url", "dj_installer_url", "china_installer_url" })
            {
                version[key] = baseUrl + (string?)version[key];
            }
            return Results.Json(version);
        }

        public IResult Calibrations()
        {
            return Results.Json(Read("calibrations.json"));
        }

        public IResult CalibrationSettings(string uuid)
        {
            var settings = Read("calibration_settings.json")[uuid];
            return settings == null ? Error("Calibration not found.", 404) : Results.Json(settings);
        }

        private JsonObject? FindDevice(long serial)
        {
            return _devices.Select(device => device!.AsObject()).FirstOrDefault(device => (long)device["serial_number"]! == serial);
        }

        public IResult Devices()
        {
            lock (_lock)
            {
                return Results.Json(_devices);
            }
        }

        /// <summary>Adds a new serial number to the account with the model and calibrations of a new registration.</summary>
        public IResult RegisterDevice(long? serial)
        {
            if (serial == null || serial <= 0)
            {
                return Error("A valid serial_number is required.");
            }
            lock (_lock)
            {
                var device = FindDevice(serial.Value);
                if (device == null)
                {
                    device = new JsonObject
                    {
                        ["serial_number"] = serial.Value,
                        ["device_model"] = _registration["device_model"]!.DeepClone(),
                        ["calibrations"] = _registration["calibrations"]!.DeepClone(),
                        ["allow_multi_usage"] = false
                    };
                    _devices.Add(device);
                    _deviceEdits[serial.Value] = Edit("device");
                }
                return Results.Json(device.DeepClone(), statusCode: 201);
            }
        }

        /// <summary>The device settings of the data file, for a device of the account and its calibrations.</summary>
        public IResult DeviceSettings(long serial)
        {
            lock (_lock)
            {
                var device = FindDevice(serial);
                if (device == null)
                {
                    return Error("Device not found.", 404);
                }
                var calibrations = device["calibrations"]!.AsArray().Select(uuid => (string?)uuid).ToHashSet();
                var settings = Read("device_settings.json").AsObject();
                settings["serial_number"] = serial;
                settings["device_model"] = device["device_model"]!.DeepClone();
                var vectors = settings["calibration_vectors"]!.AsArray()
                    .Where(vector => calibrations.Contains((string?)vector!["calibration"]))
                    .Select(vector => vector!.DeepClone());
                settings["calibration_vectors"] = new JsonArray(vectors.ToArray());
                return Results.Json(settings);
            }
        }

        /// <summary>
        /// The factory corrections of the data file, one per calibration of the device, combined with the
        /// device's latest user correction for that calibration (user slope and offset applied after the factory's).
        /// </summary>
        public IResult CombinedCorrections(long serial)
        {
            lock (_lock)
            {
                var device = FindDevice(serial);
                if (device == null)
                {
                    return Error("Device not found.", 404);
                }
                var calibrations = device["calibrations"]!.AsArray().Select(uuid => (string?)uuid).ToHashSet();
                var result = new JsonArray();
                foreach (var factory in Read("combined_corrections.json").AsArray().Select(node => node!.AsObject()))
                {
                    var calibration = (string?)factory["calibration"];
                    if (!calibrations.Contains(calibration))
                    {
                        continue;
                    }
                    var combined = factory.DeepClone().AsObject();
                    combined["device"] = serial;
                    var user = LatestCorrection(serial, calibration);
                    if (user != null)
                    {
                        combined["device_correction"] = user["uuid"]?.DeepClone();
                        foreach (var compound in new[] { "protein", "moisture", "oil" })
                        {
                            var slope = (double?)user[$"{compound}_percentage_slope"] ?? 1.0;
                            var offset = (double?)user[$"{compound}_percentage_offset"] ?? 0.0;
                            var percentage = combined[$"{compound}_percentage"]!.AsObject();
                            percentage["offset"] = (double)percentage["offset"]! * slope + offset;
                            percentage["slope"] = (double)percentage["slope"]! * slope;
                            combined[$"user_{compound}_percentage_slope"] = slope;
                            combined[$"user_{compound}_percentage_offset"] = offset;
                        }
                        combined["gluten_iso_offset"] = user["gluten_iso_offset"]?.DeepClone() ?? 0.0;
                        combined["gluten_gost_offset"] = user["gluten_gost_offset"]?.DeepClone() ?? 0.0;
                    }
                    result.Add(combined);
                }
                return Results.Json(result);
            }
        }

        public IResult DeviceConfiguration(long serial)
        {
            lock (_lock)
            {
                return FindDevice(serial) == null ? Error("Device not found.", 404) : Results.Json(Read("device_configuration.json"));
            }
        }

        private JsonObject? LatestCorrection(long serial, string? calibration)
        {
            if (!_corrections.TryGetValue(serial, out var corrections))
            {
                return null;
            }
            return corrections.LastOrDefault(correction => calibration == null || (string?)correction["calibration"] == calibration);
        }

        public IResult DeviceCorrection(long serial, string? calibration)
        {
            lock (_lock)
            {
                if (FindDevice(serial) == null)
                {
                    return Error("Device not found.", 404);
                }
                return Results.Json(new JsonObject { ["device_correction"] = LatestCorrection(serial, calibration)?.DeepClone() });
            }
        }

        public IResult AddDeviceCorrection(long serial, JsonObject body)
        {
            lock (_lock)
            {
                if (FindDevice(serial) == null)
                {
                    return Error("Device not found.", 404);
                }
                if (body["calibration"] is null)
                {
                    return Error("calibration is required.");
                }
                var correction = body.DeepClone().AsObject();
                correction["uuid"] ??= Guid.NewGuid().ToString();
                correction["created_at"] ??= DateTime.UtcNow.ToString("o");
                correction["grain_network_name"] = null;
                if (!_corrections.TryGetValue(serial, out var corrections))
                {
                    _corrections[serial] = corrections = new List<JsonObject>();
                }
                corrections.Add(correction);
                _deviceEdits[serial] = Edit("device_correction");
                return Results.Json(correction.DeepClone(), statusCode: 201);
            }
        }

        private static JsonObject Edit(string kind)
        {
            return new JsonObject { ["date"] = DateTime.UtcNow.ToString("o"), ["latest_edit"] = kind };
        }

        /// <summary>The latest edit of the data files, or of the device's own data when it was changed since.</summary>
        public IResult LatestEdit(long? serial)
        {
            lock (_lock)
            {
                var edit = Read("latest_edit.json").AsObject();
                if (serial != null && _deviceEdits.TryGetValue(serial.Value, out var deviceEdit) &&
                    DateTime.Parse((string)deviceEdit["date"]!).ToUniversalTime() > DateTime.Parse((string)edit["date"]!).ToUniversalTime())
                {
                    edit = deviceEdit;
                }
                return Results.Json(edit.DeepClone());
            }
        }

        /// <summary>Keeps a session with its measurements, if it is new, from a device of the account and has measurements.</summary>
        public IResult AddSession(JsonObject body)
        {
            lock (_lock)
            {
                var uuid = (string?)body["uuid"];
                var device = body["device"] is JsonValue value && value.TryGetValue(out long serial) ? FindDevice(serial) : null;
                var measurements = body["measurements"] as JsonArray;
                if (string.IsNullOrEmpty(uuid))
                {
                    return Error("uuid is required.");
                }
                if (_sessions.ContainsKey(uuid))
                {
                    return Error($"Measurement session {uuid} already exists.");
                }
                if (device == null)
                {
                    return Error("The session's device is not registered to this account.");
                }
                if (measurements == null || measurements.Count == 0)
                {
                    return Error("A session needs at least one measurement.");
                }
                _sessions[uuid] = body.DeepClone().AsObject();
                string? UuidOf(string type) => measurements.Where(m => (string?)m!["spectrum_type"] == type)
                    .Select(m => (string?)m!["uuid"]).FirstOrDefault();
                return Results.Json(new JsonObject
                {
                    ["measurement_session_uuid"] = uuid,
                    ["dark_measurement_uuid"] = UuidOf("dark"),
                    ["reference_measurement_uuid"] = UuidOf("reference"),
                    ["sample_measurement_uuids"] = new JsonArray(measurements.Where(m => (string?)m!["spectrum_type"] == "sample")
                        .Select(m => m!["uuid"]?.DeepClone()).ToArray())
                }, statusCode: 201);
            }
        }

        public IResult PatchSession(string uuid, JsonObject body)
        {
            lock (_lock)
            {
                if (!_sessions.TryGetValue(uuid, out var session))
                {
                    return Error($"Measurement session {uuid} not found.", 404);
                }
                foreach (var key in new[] { "name", "notes", "hectolitre" })
                {
                    if (body.ContainsKey(key))
                    {
                        session[key] = body[key]?.DeepClone();
                    }
                }
                return Results.Json(session.DeepClone());
            }
        }

        public IResult DeleteSession(string uuid)
        {
            lock (_lock)
            {
                return _sessions.Remove(uuid) ? Results.NoContent() : Error($"Measurement session {uuid} not found.", 404);
            }
        }
    }
}

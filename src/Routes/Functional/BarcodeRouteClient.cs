/*
 * Decodes barcodes from base64 images and encodes text into barcode PNG or PDF images, then
 * publishes the results as JSON to station topics. Events are registered by name in _events.
 * TriggerAsync, Store and scheduled timers all funnel into ExecuteEventAsync, which picks the
 * payload and dispatches on the event's MODE parameter to DecodeBarcode or EncodeBarcode. Both
 * paths build a JSON object carrying success, timestamp, source and event_name, and send it
 * through PublishToTopic to the event's DestinationTopic. On exceptions they record the error on
 * Status and run the event's on-error handler. Timers for scheduled events exist only between
 * StartAsync and StopAsync.
 */
using System.Runtime.Versioning;
using System.Collections.Concurrent;
using System.Drawing;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using ZXing.Windows.Compatibility;
using System.Linq;
using TalroTix.LOT.ModelProvider;

namespace TalroTix.Routes.Functional;

/// <summary>
/// Restricted to Windows because decoding, annotation and encoding all work on System.Drawing
/// bitmaps and the ZXing Windows compatibility luminance source.
/// </summary>
[SupportedOSPlatform("windows")]
public class BarcodeRouteClient : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
{
    /// <summary>
    /// Holds SupportedFormats, which GetSupportedFormats reads on every decode to limit which
    /// symbologies the reader tries.
    /// </summary>
    private readonly BarcodeConfig _config;
    /// <summary>
    /// Guards StartAsync and StopAsync so a repeated call returns early; it is a plain field with
    /// no locking.
    /// </summary>
    private bool _isRunning = false;
    
    public string Name { get; }
    public RouteStatus Status { get; } = new(20);
    /// <summary>
    /// Sent as the publisher id with every message from PublishToTopic, e.g. a route named
    /// "Scanner" publishes as "BarcodeRoute_Scanner".
    /// </summary>
    internal string BarcodeClientId => $"BarcodeRoute_{Name}";
    
    /// <summary>
    /// Events keyed by their Name; ExecuteEventAsync, TriggerAsync and Store all resolve events
    /// through this map, and AddEvent replaces an entry with the same name.
    /// </summary>
    private readonly Dictionary<string, DatabaseEvent> _events = new();
    /// <summary>
    /// One timer per scheduled event name, created in StartAsync and disposed and cleared in
    /// StopAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new();

    public BarcodeRouteClient(BarcodeConfig config, string name)
    {
        _config = config;
        Name = name;
    }
    
    /// <summary>
    /// The lookup only checks that the mapping exists; the event itself is then resolved again by
    /// name inside ExecuteEventAsync, using the standard parameter set built from payload and
    /// topic. An unknown mapping is logged as a warning and nothing runs.
    /// </summary>
    public async Task TriggerAsync(string topic, string payload, string mappingName)
    {
        if (_events.TryGetValue(mappingName, out var dbEvent))
        {
            var eventParameters = ParameterReplacer.CreateStandardParameters(payload, topic);
            await ExecuteEventAsync(mappingName, eventParameters);
        }
        else
        {
            await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                topic: "BarcodeRouteClient", operation: "TriggerAsync",
                errorMessage: $"Mapping '{mappingName}' not found in route '{Name}'");
        }
    }
    /// <summary>
    /// Runs the first event in the map's enumeration order, putting the payload under both
    /// "payload" and "value" so ExecuteEventAsync finds it either way; with no events registered
    /// nothing happens.
    /// </summary>
    public void Store(string targetName, string payload, Dictionary<string, ModelField>? fields = null)
    {
        // For barcode clients, store operations could trigger event execution
        var dbEvent = _events.Values.FirstOrDefault();
        if (dbEvent != null)
        {
            var parameters = new Dictionary<string, object>
            {
                ["payload"] = payload,
                ["value"] = payload
            };
            // Wait blocks the calling thread until the event has finished, because Store is
            // synchronous.
            ExecuteEventAsync(dbEvent.Name, parameters).Wait();
        }
    }
    /// <summary>
    /// Store runs to completion before the task is returned, so the returned task is already
    /// complete and any blocking happens on the caller's thread.
    /// </summary>
    public Task StoreAsync(string targetName, string payload, Dictionary<string, ModelField>? fields = null)
    {
        Store(targetName, payload, fields);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Resolves the event, extracts the payload and dispatches on MODE; exceptions raised in the
    /// try block are logged and handed to the on-error handler instead of propagating to timers or
    /// TriggerAsync.
    /// </summary>
    public async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
    {
        // Declared outside the try so the catch block can tell whether the event had been resolved
        // before the failure.
        DatabaseEvent? dbEvent = null;
        
        try
        {
            if (!_events.TryGetValue(eventName, out dbEvent))
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    topic: "BarcodeRouteClient", operation: "ExecuteEventAsync",
                    errorMessage: $"Event '{eventName}' not found in route '{Name}'");
                return;
            }

            // "payload" gives way to "value" only when it is missing or null; an empty string
            // under "payload" stops the chain, so {"payload": "", "value": "x"} yields "" and is
            // rejected below.
            var payload = parameters?.GetValueOrDefault("payload")?.ToString()
                        ?? parameters?.GetValueOrDefault("value")?.ToString()
                        ?? "";

            if (string.IsNullOrEmpty(payload))
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    topic: "BarcodeRouteClient", operation: "ExecuteEventAsync",
                    errorMessage: $"No payload provided for event '{eventName}' in route '{Name}'");
                return;
            }

            // MODE is matched case-insensitively, so "decode" becomes "DECODE"; a missing MODE
            // gives "" and falls to the default branch.
            var action = dbEvent.Parameters.GetValueOrDefault("MODE", "").ToUpper();
            
            switch (action)
            {
                case "DECODE":
                    await DecodeBarcode(payload, dbEvent);
                    break;
                case "ENCODE":
                    await EncodeBarcode(payload, dbEvent);
                    break;
                default:
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        topic: "BarcodeRouteClient", operation: "ExecuteEventAsync",
                        errorMessage: $"Unknown action '{action}' for event '{eventName}' in route '{Name}'");
                    break;
            }
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                topic: "BarcodeRouteClient", operation: "ExecuteEventAsync",
                errorMessage: $"Error executing event '{eventName}' in route '{Name}': {ex.Message}");

            // The on-error handler runs only when the event was resolved; a source_topic parameter
            // takes precedence over the event's own SourceTopic, and client_id is passed when
            // present.
            if (dbEvent is not null)
            {
                string? sourceTopic = null, clientId = null;
                if (parameters != null)
                {
                    if (parameters.TryGetValue("source_topic", out var rst)) sourceTopic = rst?.ToString();
                    if (parameters.TryGetValue("client_id", out var rci)) clientId = rci?.ToString();
                }
                RouteEventController.TryRunOnErrorHandler(Name, eventName, dbEvent, ex, sourceTopic ?? dbEvent.SourceTopic, clientId);
            }
        }
    }
    
    public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

    /// <summary>
    /// Events added after StartAsync get no timer until the route is stopped and started again.
    /// </summary>
    public void AddEvent(DatabaseEvent dbEvent) => _events[dbEvent.Name] = dbEvent;

    /// <summary>
    /// Only the map entry is removed; _scheduledTimers is not touched here.
    /// </summary>
    public void RemoveEvent(string eventName) => _events.Remove(eventName);
    
    public async Task StartAsync()
    {
        // Returning early keeps a second start from creating another set of timers for the same
        // events.
        if (_isRunning) return;
        
        _isRunning = true;
        Status.RecordConnected();
        
        // Start scheduled events
        foreach (var dbEvent in _events.Values.Where(e => e.Type == EventType.Scheduled))
        {
            if (!string.IsNullOrEmpty(dbEvent.Schedule))
            {
                // e.g. a schedule of "30 minute" gives 1800 seconds.
                var intervalSeconds = ParseScheduleToSeconds(dbEvent.Schedule);
                // Due time and period are both the interval, so the first run happens one interval
                // after start rather than immediately; "30 minute" fires at 30, 60, 90 minutes and
                // so on.
                var timer = new Timer(async _ => await ExecuteEventAsync(dbEvent.Name), null, 
                    TimeSpan.FromSeconds(intervalSeconds), TimeSpan.FromSeconds(intervalSeconds));
                // Keyed by event name so StopAsync can find and dispose every timer started here.
                _scheduledTimers[dbEvent.Name] = timer;
            }
        }

        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
            topic: "BarcodeRouteClient", operation: "StartAsync",
            errorMessage: $"Barcode route '{Name}' started successfully.");
    }

    public async Task StopAsync()
    {
        // Returning early means StopAsync before StartAsync neither disposes timers nor logs.
        if (!_isRunning) return;
        
        _isRunning = false;
        Status.RecordDisconnected();
        
        // Stop all timers
        foreach (var timer in _scheduledTimers.Values)
        {
            timer.Dispose();
        }
        // Clearing lets a later StartAsync rebuild timers from the events present at that time.
        _scheduledTimers.Clear();

        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
            topic: "BarcodeRouteClient", operation: "StopAsync",
            errorMessage: $"Barcode route '{Name}' stopped successfully.");
    }

    /// <summary>
    /// Decodes a base64 image, given bare or as a data URL, optionally outlines the barcode on the
    /// original image, and publishes the JSON result. Exceptions from these steps are caught here
    /// rather than in ExecuteEventAsync.
    /// </summary>
    private async Task DecodeBarcode(string payload, DatabaseEvent dbEvent)
    {
        try
        {
            string base64Image = payload;
            
            // Check for DecodeOptions in parameters
            var decodeOptions = ParseDecodeOptions(dbEvent.Parameters);
            
            // If payload contains data URL prefix, extract the base64 part
            if (base64Image.Contains("data:image"))
            {
                // For a data URL such as "data:image/png;base64,AAAA", the text after the first
                // comma, "AAAA", is the base64 body.
                base64Image = base64Image.Split(',')[1];
            }

            // Malformed base64 throws FormatException, which lands in the catch below and is
            // published as an error payload.
            var imageBytes = Convert.FromBase64String(base64Image);
            
            using var stream = new MemoryStream(imageBytes);
            // Bytes that are not a supported image format make FromStream throw, with the same
            // error handling.
            using var image = Image.FromStream(stream);
            
            // Resize if image is too large for better performance
            Image processImage = image;
            // An image wider than 1280 or taller than 720 is redrawn 1280 pixels wide with height
            // scaled by the same factor: 2560x1440 becomes 1280x720.
            if (image.Width > 1280 || image.Height > 720)
            {
                const int maxWidth = 1280;
                // Height over width times 1280, truncated to int; for 3000x2000 this gives
                // 2000/3000*1280 = 853.
                var newHeight = (int)((float)image.Height / image.Width * maxWidth);
                processImage = new Bitmap(image, new Size(maxWidth, newHeight));
            }
            using Image? resizedImage = processImage != image ? processImage : null;

            // TryHarder spends more time searching, and PureBarcode false lets the barcode sit
            // anywhere inside a larger photo instead of filling the image.
            var barcodeReader = new BarcodeReader<Bitmap>(
                bitmap => new BitmapLuminanceSource(bitmap))
            {
                Options = new DecodingOptions
                {
                    PossibleFormats = GetSupportedFormats(),
                    TryHarder = true,
                    PureBarcode = false
                }
            };

            // Decode returns null when no barcode is found, which the else branch reports.
            var result = barcodeReader.Decode((Bitmap)processImage);
            
            if (result != null)
            {
                // Generate annotated image if annotation is enabled
                string? annotatedImageBase64 = null;
                // Requires both the option and at least one result point; a decode without points
                // produces no annotated image.
                if (decodeOptions.EnableAnnotation && result.ResultPoints?.Any() == true)
                {
                    // Drawn on a copy of the unresized original so the annotated output keeps full
                    // resolution.
                    using var annotatedBitmap = new Bitmap(image);
                    var points = result.ResultPoints.Select(p => new PointF(p.X, p.Y)).ToArray();
                    
                    // Scale points back to original image size if we resized
                    if (processImage != image)
                    {
                        // Result points are in resized coordinates; multiplying by original over
                        // resized maps them back, e.g. 2560/1280 = 2 turns (100, 50) into (200,
                        // 100).
                        var scaleX = (float)image.Width / processImage.Width;
                        var scaleY = (float)image.Height / processImage.Height;
                        points = points.Select(p => new PointF(p.X * scaleX, p.Y * scaleY)).ToArray();
                    }
                    
                    using var graphics = Graphics.FromImage(annotatedBitmap);
                    using var pen = new Pen(decodeOptions.AnnotationColor, decodeOptions.AnnotationThickness);
                    
                    // Draw polygon around the barcode
                    graphics.DrawPolygon(pen, points);
                    
                    using var annotatedStream = new MemoryStream();
                    annotatedBitmap.Save(annotatedStream, System.Drawing.Imaging.ImageFormat.Png);
                    // Published as a bare data URL string, not wrapped in JSON.
                    annotatedImageBase64 = "data:image/png;base64," + Convert.ToBase64String(annotatedStream.ToArray());
                }

                // Timestamps are UTC with milliseconds and a literal Z, e.g.
                // 2024-01-01T12:00:00.000Z shape.
                var decodedData = new
                {
                    success = true,
                    text = result.Text,
                    format = result.BarcodeFormat.ToString(),
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    source = Name,
                    event_name = dbEvent.Name
                };
                
                var outputPayload = JsonConvert.SerializeObject(decodedData);
                
                // Publish decoded data
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    await PublishToTopic(dbEvent.DestinationTopic!, outputPayload);
                }
                
                // Publish annotated image if available
                if (decodeOptions.EnableAnnotation && !string.IsNullOrEmpty(annotatedImageBase64))
                {
                    // The annotated image is only published when ANNOTATED_IMAGE_TOPIC is set;
                    // without it the image is built and discarded.
                    var imageTopic = dbEvent.Parameters.GetValueOrDefault("ANNOTATED_IMAGE_TOPIC", "");
                    if (!string.IsNullOrEmpty(imageTopic))
                    {
                        await PublishToTopic(imageTopic, annotatedImageBase64);
                    }
                }

                Status.RecordSuccess();
                
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    topic: "BarcodeRouteClient", operation: "DecodeBarcode",
                    errorMessage: $"Barcode decoded successfully from image for event '{dbEvent.Name}' in route '{Name}'");
            }
            else
            {
                // No barcode found
                var errorData = new
                {
                    success = false,
                    error = "No barcode found in image",
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    source = Name,
                    event_name = dbEvent.Name
                };
                
                var errorPayload = JsonConvert.SerializeObject(errorData);
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    await PublishToTopic(dbEvent.DestinationTopic!, errorPayload);
                }
                
                // An image that decodes cleanly but holds no barcode still counts as a success on
                // Status; only exceptions call RecordError.
                Status.RecordSuccess();
            }
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            
            var errorData = new
            {
                success = false,
                error = ex.Message,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                source = Name,
                event_name = dbEvent.Name
            };
            
            var errorPayload = JsonConvert.SerializeObject(errorData);
            if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
            {
                await PublishToTopic(dbEvent.DestinationTopic!, errorPayload);
            }

            // No client id is passed here, unlike the handler call in ExecuteEventAsync.
            RouteEventController.TryRunOnErrorHandler(Name, dbEvent.Name, dbEvent, ex, dbEvent.SourceTopic);
        }
    }

    /// <summary>
    /// Turns the payload into a barcode bitmap and publishes it inside JSON as a PNG or PDF data
    /// URL; exceptions are reported the same way as in DecodeBarcode.
    /// </summary>
    private async Task EncodeBarcode(string payload, DatabaseEvent dbEvent)
    {
        try
        {
            // Plain non-JSON text falls back to a 300x300 QR code of the whole payload.
            var encodeData = ParseEncodePayload(payload);
            
            var writer = new BarcodeWriter<Bitmap>
            {
                Format = GetBarcodeFormat(encodeData.Format),
                Renderer = new BitmapRenderer(),
                Options = new EncodingOptions
                {
                    Width = encodeData.Width,
                    Height = encodeData.Height,
                    Margin = encodeData.Margin,
                    PureBarcode = false
                }
            };

            // Content the chosen format cannot hold, such as letters for EAN_13, makes Write
            // throw, which reaches the catch below.
            using var bitmap = writer.Write(encodeData.Text);
            
            object encodedData;
            
            // OutputType was upper-cased during parsing, so "pdf" also selects this branch; every
            // other value produces a PNG.
            if (encodeData.OutputType == "PDF")
            {
                // Generate PDF
                var pdfBase64 = await GeneratePdfBarcode(bitmap, encodeData);
                encodedData = new
                {
                    success = true,
                    text = encodeData.Text,
                    format = encodeData.Format,
                    output_type = "PDF",
                    data = "data:application/pdf;base64," + pdfBase64,
                    width = encodeData.Width,
                    height = encodeData.Height,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    source = Name,
                    event_name = dbEvent.Name
                };
            }
            else
            {
                // Generate normal image
                using var encodeStream = new MemoryStream();
                bitmap.Save(encodeStream, System.Drawing.Imaging.ImageFormat.Png);
                var barcodeBase64 = Convert.ToBase64String(encodeStream.ToArray());
                
                encodedData = new
                {
                    success = true,
                    text = encodeData.Text,
                    format = encodeData.Format,
                    output_type = "IMAGE",
                    data = "data:image/png;base64," + barcodeBase64,
                    width = encodeData.Width,
                    height = encodeData.Height,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    source = Name,
                    event_name = dbEvent.Name
                };
            }
            
            var outputPayload = JsonConvert.SerializeObject(encodedData);
            
            if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
            {
                await PublishToTopic(dbEvent.DestinationTopic!, outputPayload);
            }
        }
        catch (Exception ex)
        {
            Status.RecordError(ex);
            
            var errorData = new
            {
                success = false,
                error = ex.Message,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                source = Name,
                event_name = dbEvent.Name
            };
            
            var errorPayload = JsonConvert.SerializeObject(errorData);
            if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
            {
                await PublishToTopic(dbEvent.DestinationTopic!, errorPayload);
            }

            RouteEventController.TryRunOnErrorHandler(Name, dbEvent.Name, dbEvent, ex, dbEvent.SourceTopic);
        }
    }
    
    /// <summary>
    /// With no parameters DecodeOptions keeps its own defaults; otherwise each key falls back on
    /// its own, so an unparseable ENABLE_ANNOTATION means true and an unparseable
    /// ANNOTATION_THICKNESS means 5.
    /// </summary>
    private DecodeOptions ParseDecodeOptions(Dictionary<string, string>? parameters)
    {
        var options = new DecodeOptions();
        
        if (parameters != null)
        {
            // bool.TryParse accepts "true" or "false" in any case, so "FALSE" disables annotation
            // while "no" leaves it on.
            options.EnableAnnotation = bool.TryParse(parameters.GetValueOrDefault("ENABLE_ANNOTATION", "true"), out var enableAnnotation) ? enableAnnotation : true;
            
            // Parse annotation color by name
            var colorStr = parameters.GetValueOrDefault("ANNOTATION_COLOR", "Red");
            // Colors are looked up by known color name, e.g. "Blue" or "LimeGreen".
            options.AnnotationColor = Color.FromName(colorStr);
            
            options.AnnotationThickness = int.TryParse(parameters.GetValueOrDefault("ANNOTATION_THICKNESS", "5"), out var thickness) ? thickness : 5;
        }

        return options;
    }

    /// <summary>
    /// Parsed encode request; these defaults match the fallback values used in ParseEncodePayload.
    /// </summary>
    private class EncodeData
    {
        public string Text { get; set; } = "";
        public string Format { get; set; } = "QR_CODE";
        public int Width { get; set; } = 300;
        public int Height { get; set; } = 300;
        public int Margin { get; set; } = 0;
        public string OutputType { get; set; } = "IMAGE"; // IMAGE or PDF
        public PdfOptions PdfOptions { get; set; } = new PdfOptions();
    }

    /// <summary>
    /// Page size and positions are in PDF points; XPosition also serves as the right margin when
    /// GeneratePdfBarcode computes the available width.
    /// </summary>
    private class PdfOptions
    {
        public float PageWidth { get; set; } = 595f; // 210mm A4
        public float PageHeight { get; set; } = 842f; // 297mm A4
        public float XPosition { get; set; } = 50f;
        public float YPosition { get; set; } = 750f;
        public bool IncludeText { get; set; } = true;
        public bool TextBelow { get; set; } = true;
        public float FontSize { get; set; } = 12f;
    }
    
    /// <summary>
    /// Helper method to read pdf_options numeric values that may arrive
    /// as JSON numbers or as quoted strings. Uses InvariantCulture so
    /// values like "595" or 595 are always parsed correctly.
    /// </summary>
    internal static float ReadPdfFloat(JToken? token, float defaultValue)
    {
        // The JValue's underlying value is formatted with invariant culture, so the number 595.5
        // becomes "595.5" even under a culture using commas; other tokens use ToString, and a
        // missing token gives null, which fails TryParse.
        string? raw = token is JValue jv
            ? Convert.ToString(jv.Value, System.Globalization.CultureInfo.InvariantCulture)
            : token?.ToString();

        // AllowThousands also accepts "1,000" as 1000; unparseable text such as "abc" returns
        // defaultValue.
        return float.TryParse(raw, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                              System.Globalization.CultureInfo.InvariantCulture, out float result)
            ? result : defaultValue;
    }

    private PdfOptions ParsePdfOptions(Dictionary<string, object> jsonPayload)
    {
        var options = new PdfOptions();
        
        // Only a JSON object under pdf_options is read; a string or array there leaves every
        // default in place.
        if (jsonPayload.ContainsKey("pdf_options"))
        {
            // Newtonsoft stores nested objects in a Dictionary<string, object> as JObject, which
            // is what this type test relies on.
            if (jsonPayload["pdf_options"] is JObject pdfOptionsJObject)
            {
                options.PageWidth    = ReadPdfFloat(pdfOptionsJObject["page_width"],  595f);
                options.PageHeight   = ReadPdfFloat(pdfOptionsJObject["page_height"], 842f);
                options.XPosition    = ReadPdfFloat(pdfOptionsJObject["x_position"],  50f);
                options.YPosition    = ReadPdfFloat(pdfOptionsJObject["y_position"],  750f);
                // Both the JSON boolean true and the string "true" in any case enable text; any
                // other present value such as false or "yes" disables it, and a missing key keeps
                // it on.
                options.IncludeText  = (pdfOptionsJObject["include_text"]?.ToString().ToLower() ?? "true") == "true";
                options.TextBelow    = (pdfOptionsJObject["text_below"]?.ToString().ToLower()   ?? "true") == "true";
                options.FontSize     = ReadPdfFloat(pdfOptionsJObject["font_size"],   12f);
            }
        }
        
        return options;
    }

    /// <summary>
    /// Expects a JSON object with text, format, width, height, margin, output_type and pdf_options;
    /// each missing key takes its default.
    /// </summary>
    private EncodeData ParseEncodePayload(string payload)
    {
        try
        {
            var jsonPayload = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
            
            return new EncodeData
            {
                Text         = jsonPayload?.GetValueOrDefault("text", "").ToString()         ?? "",
                Format       = jsonPayload?.GetValueOrDefault("format", "QR_CODE").ToString() ?? "QR_CODE",
                Width        = int.TryParse(jsonPayload?.GetValueOrDefault("width",  "300").ToString(), out var w) ? w : 300,
                Height       = int.TryParse(jsonPayload?.GetValueOrDefault("height", "300").ToString(), out var h) ? h : 300,
                Margin       = int.TryParse(jsonPayload?.GetValueOrDefault("margin", "0").ToString(),   out var m) ? m : 0,
                OutputType   = jsonPayload?.GetValueOrDefault("output_type", "IMAGE").ToString().ToUpper() ?? "IMAGE",
                PdfOptions   = ParsePdfOptions(jsonPayload!)
            };
        }
        catch
        {
            // Any exception during parsing, including the literal payload "null" or text that is
            // not a JSON object, yields a 300x300 QR code of the raw payload.
            return new EncodeData
            {
                Text = payload, Format = "QR_CODE", Width = 300, Height = 300,
                Margin = 0, OutputType = "IMAGE", PdfOptions = new PdfOptions()
            };
        }
    }
    
    /// <summary>
    /// Empty config returns a fixed list of 17 formats; otherwise comma-separated names are parsed
    /// case-insensitively with whitespace trimmed, and unknown names are skipped.
    /// </summary>
    private List<BarcodeFormat> GetSupportedFormats()
    {
        var formats = new List<BarcodeFormat>();
        
        if (string.IsNullOrEmpty(_config.SupportedFormats))
        {
            // Default to most common formats
            return new List<BarcodeFormat>
            {
                BarcodeFormat.QR_CODE,
                BarcodeFormat.CODE_128,
                BarcodeFormat.CODE_39,
                BarcodeFormat.EAN_13,
                BarcodeFormat.EAN_8,
                BarcodeFormat.UPC_A,
                BarcodeFormat.UPC_E,
                BarcodeFormat.PDF_417,
                BarcodeFormat.DATA_MATRIX,
                BarcodeFormat.AZTEC,
                BarcodeFormat.ITF,
                BarcodeFormat.MSI,
                BarcodeFormat.PLESSEY,
                BarcodeFormat.CODABAR,
                BarcodeFormat.RSS_14,
                BarcodeFormat.RSS_EXPANDED,
                BarcodeFormat.MAXICODE
            };
        }

        var formatStrings = _config.SupportedFormats.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var formatString in formatStrings)
        {
            if (Enum.TryParse<BarcodeFormat>(formatString.Trim(), true, out var format))
            {
                formats.Add(format);
            }
        }

        // e.g. "qr_code, ean_13" gives QR_CODE and EAN_13, while "foo,bar" parses nothing and
        // falls back to QR_CODE alone.
        return formats.Any() ? formats : [BarcodeFormat.QR_CODE];
    }

    private BarcodeFormat GetBarcodeFormat(string formatString)
    {
        // Case-insensitive, so "code_128" works; anything unrecognised, including "", falls back
        // to QR_CODE.
        if (Enum.TryParse<BarcodeFormat>(formatString, true, out var format))
        {
            return format;
        }
        return BarcodeFormat.QR_CODE;
    }

    private async Task PublishToTopic(string topic, string payload)
    {
        try
        {
            StationRuntime.SendPublishOfTopic(topic, payload, BarcodeClientId, 0);
        }
        catch (Exception ex)
        {
            // Publish failures are logged and not rethrown, so a failed publish does not fail the
            // decode or encode that called it.
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                topic: "BarcodeRouteClient", operation: "PublishToTopic",
                errorMessage: $"Failed to publish to topic '{topic}': {ex.Message}");
        }
    }

    /// <summary>
    /// Expects exactly "&lt;integer&gt; &lt;unit&gt;" with second, minute, hour or day, singular or
    /// plural, in any case; e.g. "2 hours" gives 7200.
    /// </summary>
    private int ParseScheduleToSeconds(string schedule)
    {
        // Parse "1 second", "30 minute", "1 hour" to seconds
        var parts = schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "5min" or "every 5 minutes" split into the wrong number of parts and give 60.
        if (parts.Length != 2) return 60; // Default to 1 minute

        // A non-integer count such as "1.5 hour" also gives 60.
        if (!int.TryParse(parts[0], out var number)) return 60;

        return parts[1].ToLower() switch
        {
            "second" or "seconds" => number,
            "minute" or "minutes" => number * 60,
            "hour" or "hours" => number * 3600,
            "days" or "day" => number * 86400,
            _ => 60
        };
    }

    /// <summary>
    /// Takes the first config whose type is BARCODE_CONFIG in any case; without one, the returned
    /// config keeps whatever SupportedFormats BarcodeConfig starts with.
    /// </summary>
    public static BarcodeConfig GetBarcodeConfig(RouteProvider route)
    {
        var barcodeConfig = new BarcodeConfig();

        var config = route.Configs.FirstOrDefault(c =>
            c.ConfigType.Equals("BARCODE_CONFIG", StringComparison.OrdinalIgnoreCase));

        if (config != null)
        {
            // A missing setting resolves to "", which GetSupportedFormats treats as the full
            // default list.
            barcodeConfig.SupportedFormats = RouteHandler.GetResolvedSetting(config.Settings,
                "SUPPORTED_FORMATS", "");
        }
        
        return barcodeConfig;
    }
    
    /// <summary>
    /// Builds a one-page PDF with the barcode image at the requested position and an optional
    /// caption, returning the file base64-encoded; the work is synchronous and wrapped in an
    /// already completed task.
    /// </summary>
    private Task<string> GeneratePdfBarcode(Bitmap barcodeBitmap, EncodeData encodeData)
    {
        using var document = new PdfDocument();
        
        // Set actual page size based on user options
        var page = document.AddPage();
        page.Width = XUnit.FromPoint(encodeData.PdfOptions.PageWidth);
        page.Height = XUnit.FromPoint(encodeData.PdfOptions.PageHeight);
        
        using var graphics = XGraphics.FromPdfPage(page);
        
        // Save barcode as temp image stream
        using var barcodeStream = new MemoryStream();
        barcodeBitmap.Save(barcodeStream, System.Drawing.Imaging.ImageFormat.Png);
        // Rewinds the stream so XImage reads the PNG from its start instead of from the end where
        // Save left it.
        barcodeStream.Position = 0;
        
        var xImage = XImage.FromStream(barcodeStream);
        
        // --- Calculate Size (page minus margins + auto scale) ---
        double availableWidth = encodeData.PdfOptions.PageWidth - (encodeData.PdfOptions.XPosition * 2);
        // Available width is page width minus XPosition on both sides, and height is page height
        // minus YPosition: the defaults give 595 - 100 = 495 by 842 - 750 = 92.
        double availableHeight = encodeData.PdfOptions.PageHeight - encodeData.PdfOptions.YPosition;
        
        // Pixel dimensions are used directly as point sizes.
        double origWidth = xImage.PixelWidth;
        double origHeight = xImage.PixelHeight;
        
        // Auto-scale to fit within page margins if too big
        if (origWidth > availableWidth || origHeight > availableHeight)
        {
            // Only shrinks, keeping the aspect ratio: a 300x300 bitmap on the defaults gets
            // min(495/300, 92/300) ≈ 0.307 and is drawn about 92x92; images that fit keep their
            // pixel size.
            double scale = Math.Min(availableWidth / origWidth, availableHeight / origHeight);
            origWidth *= scale;
            origHeight *= scale;
        }
        
        // --- Draw Barcode at user position ---
        graphics.DrawImage(
            xImage,
            encodeData.PdfOptions.XPosition, 
            encodeData.PdfOptions.YPosition,
            origWidth,
            origHeight
        );

        // --- Optional Text ---
        if (encodeData.PdfOptions.IncludeText)
        {
            var font = new XFont("Helvetica", encodeData.PdfOptions.FontSize);
            var textSize = graphics.MeasureString(encodeData.Text, font);

            // Centres the caption on the image: with X 50, drawn width 92 and text 40 wide, textX
            // = 50 + 46 - 20 = 76.
            double textX = encodeData.PdfOptions.XPosition + (origWidth / 2) - (textSize.Width / 2);
            // Below puts the text point 20 points under the image's bottom edge; otherwise it sits
            // 10 points above YPosition.
            double textY = encodeData.PdfOptions.TextBelow
                ? encodeData.PdfOptions.YPosition + origHeight + 20
                : encodeData.PdfOptions.YPosition - 10;

            graphics.DrawString(encodeData.Text, font, XBrushes.Black, new XPoint(textX, textY));
        }

        // --- Convert to Base64 ---
        using var ms = new MemoryStream();
        // closeStream false keeps ms open so ToArray can still read the saved bytes.
        document.Save(ms, closeStream: false);
        return Task.FromResult(Convert.ToBase64String(ms.ToArray()));
    }
}

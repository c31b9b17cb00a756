/*
 * Turns station messages into barcode work: each named event's MODE parameter selects either
 * decoding a base64 image into text or encoding text into a PNG or PDF barcode. The JSON result is
 * published to the event's destination topic. TriggerAsync, Store and the per-event timers started
 * by StartAsync all lead into ExecuteEventAsync, which picks the payload and dispatches to
 * DecodeBarcode or EncodeBarcode. Events live in a name-keyed dictionary that AddEvent and
 * RemoveEvent edit, and timers exist only between StartAsync and StopAsync. Exceptions inside
 * decoding and encoding are reported as JSON with success false rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using ZXing.Windows.Compatibility;

namespace TalroTix.Routes.Functional
{
    /// <summary>
    /// The class uses System.Drawing and the ZXing Windows compatibility bitmap types, which are
    /// GDI+ based, so it is marked Windows-only for platform analysis.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class BarcodeRouteClient : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        /// <summary>
        /// Holds the comma-separated format filter built by GetBarcodeConfig. Only
        /// GetSupportedFormats reads it, so it narrows decoding but not encoding.
        /// </summary>
        private readonly BarcodeConfig _config;
        /// <summary>
        /// Keyed by DatabaseEvent.Name. AddEvent replaces an entry with the same name, and every
        /// lookup in TriggerAsync and ExecuteEventAsync goes through this key.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        /// <summary>
        /// Holds one timer per scheduled event name. Timers are created in StartAsync, and
        /// StopAsync disposes and clears them.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new();
        
        /// <summary>
        /// Guards StartAsync and StopAsync, so a repeated call of either returns at once without
        /// touching timers or Status.
        /// </summary>
        private bool _isRunning;
        
        public string Name { get; }
        public RouteStatus Status { get; } = new(20);
        
        /// <summary>
        /// Sent with every publish as the sender id, so routes with different names publish under
        /// different ids.
        /// </summary>
        internal string BarcodeClientId => "BarcodeRoute_" + Name;
        
        public BarcodeRouteClient(BarcodeConfig config, string name)
        {
            _config = config;
            Name = name;
        }

        /// <summary>
        /// The mapping name must equal an event name held in _events, and ExecuteEventAsync repeats
        /// the lookup by that same name. ParameterReplacer builds the parameters from payload and
        /// topic. A missing mapping only logs a warning and throws nothing.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            if (_events.TryGetValue(mappingName, out var dbEvent))
            {
                var parameters = ParameterReplacer.CreateStandardParameters(payload, topic);
                await ExecuteEventAsync(mappingName, parameters);
            }
            else
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, 
                    nameof(BarcodeRouteClient), nameof(TriggerAsync), 
                    $"Mapping '{mappingName}' not found in route '{Name}'");
            }
        }

        /// <summary>
        /// Sends the payload to the first event that enumerating _events yields, whatever its name;
        /// with no events the call does nothing. The payload goes under both "payload" and "value"
        /// so either lookup in ExecuteEventAsync finds it. Wait blocks the caller until that event
        /// has finished.
        /// </summary>
        public void Store(string targetName, string payload, Dictionary<string, LOT.ModelProvider.ModelField> fields = null)
        {
            var dbEvent = _events.Values.FirstOrDefault();
            if (dbEvent != null)
            {
                var parameters = new Dictionary<string, object>
                {
                    ["payload"] = payload,
                    ["value"] = payload
                };
                
                ExecuteEventAsync(dbEvent.Name, parameters).Wait();
            }
        }

        /// <summary>
        /// Does all the work synchronously through Store and then returns an already completed
        /// task, so awaiting it does not yield during the barcode work.
        /// </summary>
        public Task StoreAsync(string targetName, string payload, Dictionary<string, LOT.ModelProvider.ModelField> fields = null)
        {
            Store(targetName, payload, fields);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes the payload from "payload", falling back to "value", and dispatches on the event's
        /// MODE parameter compared in upper case. An unknown event, an empty payload, or an unknown
        /// or missing MODE is logged as an error and ends the call. Any exception escaping the
        /// handlers is caught and logged, so callers such as Store and the timers never see it.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            try
            {
                if (!_events.TryGetValue(eventName, out var dbEvent))
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                        nameof(BarcodeRouteClient), nameof(ExecuteEventAsync), 
                        $"Event '{eventName}' not found in route '{Name}'");
                    return;
                }

                // A null parameters dictionary, or one without either key, yields an empty string,
                // which the next check rejects.
                var payload = parameters?.GetValueOrDefault("payload")?.ToString() 
                           ?? parameters?.GetValueOrDefault("value")?.ToString() ?? "";
               
                if (string.IsNullOrEmpty(payload))
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                        nameof(BarcodeRouteClient), nameof(ExecuteEventAsync), 
                        $"No payload provided for event '{eventName}' in route '{Name}'");
                    return;
                }

                // A missing MODE becomes an empty string and falls to the default branch. After
                // upper-casing, "decode" or "Decode" matches DECODE.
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
                            nameof(BarcodeRouteClient), nameof(ExecuteEventAsync), 
                            $"Unknown action '{action}' for event '{eventName}' in route '{Name}'");
                        break;
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                    nameof(BarcodeRouteClient), nameof(ExecuteEventAsync), 
                    $"Error executing event '{eventName}' in route '{Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the dictionary's live value collection, not a copy, so later AddEvent or
        /// RemoveEvent calls show through it.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        /// <summary>
        /// Removing an absent name does nothing. This does not dispose a timer already created for
        /// that event; only StopAsync does that.
        /// </summary>
        public void RemoveEvent(string eventName)
        {
            _events.Remove(eventName);
        }

        /// <summary>
        /// Only events of type Scheduled with a non-empty Schedule get a timer, and only those
        /// present at this moment. Events added later get none until the route is stopped and
        /// started again.
        /// </summary>
        public async Task StartAsync()
        {
            if (_isRunning) return;
            _isRunning = true;
            Status.RecordConnected();

            // Start scheduled events
            foreach (var dbEvent in _events.Values.Where(e => e.Type == EventType.Scheduled))
            {
                if (!string.IsNullOrEmpty(dbEvent.Schedule))
                {
                    // For "5 minutes" this yields 300, so the timer first fires 300 seconds after
                    // start and then every 300 seconds. An unreadable schedule gives 60. A count
                    // of 0 gives a zero due time and period, which makes the timer fire once at
                    // start.
                    var intervalSeconds = ParseScheduleToSeconds(dbEvent.Schedule);
                    // The async lambda becomes an async void callback, so the timer never waits
                    // for a run to finish and a slow run can overlap the next tick. Exceptions are
                    // caught inside ExecuteEventAsync.
                    var timer = new Timer(async _ => 
                    {
                        await ExecuteEventAsync(dbEvent.Name);
                    }, null, TimeSpan.FromSeconds(intervalSeconds), TimeSpan.FromSeconds(intervalSeconds));
                    
                    _scheduledTimers[dbEvent.Name] = timer;
                }
            }
            
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, 
                nameof(BarcodeRouteClient), nameof(StartAsync), $"Barcode route '{Name}' started successfully.");
        }

        /// <summary>
        /// Disposing a timer stops further ticks, but a callback that is already running continues
        /// to completion.
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning) return;
            _isRunning = false;
            Status.RecordDisconnected();

            // Stop all scheduled timers
            foreach (var timer in _scheduledTimers.Values)
            {
                timer.Dispose();
            }
            _scheduledTimers.Clear();
            
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, 
                nameof(BarcodeRouteClient), nameof(StopAsync), $"Barcode route '{Name}' stopped successfully.");
        }

        /// <summary>
        /// Accepts a raw base64 image or a data URI and decodes it with ZXing. The JSON result goes
        /// to DestinationTopic, plus an optional annotated PNG to a second topic. Bad base64, an
        /// unreadable image or any other exception becomes an error JSON on DestinationTopic and a
        /// recorded Status error.
        /// </summary>
        private async Task DecodeBarcode(string payload, DatabaseEvent dbEvent)
        {
            try
            {
                var imageData = payload;
                var decodeOptions = ParseDecodeOptions(dbEvent.Parameters);
                
                // For a data URI such as "data:image/png;base64,<data>", only the part after the
                // comma is kept, since the prefix would make base64 decoding fail.
                if (imageData.Contains("data:image"))
                {
                    imageData = imageData.Split(',')[1];
                }

                var imageBytes = Convert.FromBase64String(imageData);
                using var ms = new MemoryStream(imageBytes);
                using var image = System.Drawing.Image.FromStream(ms);
                
                // Optimize image size
                Image imageToAnalyze = image;
                // Images wider than 1280 or taller than 720 are redrawn at a width of exactly 1280
                // with the aspect ratio kept. For example, 2560x1440 becomes 1280x720, since 1440
                // / 2560 * 1280 = 720. Only this copy is decoded; the original stays for
                // annotation.
                if (image.Width > 1280 || image.Height > 720)
                {
                    int newWidth = 1280;
                    int newHeight = (int)((float)image.Height / image.Width * newWidth);
                    imageToAnalyze = new Bitmap(image, new Size(newWidth, newHeight));
                }
                using Image? resizedImage = imageToAnalyze != image ? imageToAnalyze : null;
                
                // ZXing reads luminance from the bitmap through BitmapLuminanceSource. TryHarder
                // searches more thoroughly, and PureBarcode false lets the barcode sit anywhere
                // inside a larger picture.
                var reader = new BarcodeReader<Bitmap>(bitmap => new BitmapLuminanceSource(bitmap))
                {
                    Options = new DecodingOptions
                    {
                        PossibleFormats = GetSupportedFormats(),
                        TryHarder = true,
                        PureBarcode = false
                    }
                };
                
                // Image.FromStream yields a Bitmap for raster formats; a vector image fails this
                // cast and lands in the catch as an error result. Decode returns null when no
                // barcode of an allowed format is found.
                var result = reader.Decode((Bitmap)imageToAnalyze);
                
                if (result != null)
                {
                    string annotatedImageBase64 = null;
                    
                    // Annotation needs at least one result point. It draws on a fresh copy of the
                    // original-size image, so the source image is left unchanged.
                    if (decodeOptions.EnableAnnotation && result.ResultPoints != null && result.ResultPoints.Length > 0)
                    {
                        using var annotatedBitmap = new Bitmap(image);
                        using var graphics = Graphics.FromImage(annotatedBitmap);
                        using var pen = new Pen(decodeOptions.AnnotationColor, decodeOptions.AnnotationThickness);
                        
                        var points = result.ResultPoints.Select(p => new PointF(p.X, p.Y)).ToArray();
                        
                        // Result points are in the coordinates of the decoded copy, so they are
                        // scaled back. With a 2560x1440 original decoded at 1280x720, both factors
                        // are 2, and a point at (100,50) is drawn at (200,100).
                        if (imageToAnalyze != image)
                        {
                            float scaleX = (float)image.Width / imageToAnalyze.Width;
                            float scaleY = (float)image.Height / imageToAnalyze.Height;
                            points = points.Select(p => new PointF(p.X * scaleX, p.Y * scaleY)).ToArray();
                        }
                        
                        graphics.DrawPolygon(pen, points);
                        
                        using var annotatedMs = new MemoryStream();
                        annotatedBitmap.Save(annotatedMs, ImageFormat.Png);
                        annotatedImageBase64 = "data:image/png;base64," + Convert.ToBase64String(annotatedMs.ToArray());
                    }
                    
                    // The T and Z in the format string are copied literally, giving an ISO 8601
                    // style UTC time with milliseconds. @event escapes the keyword so the JSON key
                    // is event.
                    var outputData = new
                    {
                        success = true,
                        text = result.Text,
                        format = result.BarcodeFormat.ToString(),
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        route = Name,
                        @event = dbEvent.Name
                    };
                    
                    var outputJson = JsonConvert.SerializeObject(outputData);
                    
                    // Without a DestinationTopic, the result is computed and logged but published
                    // nowhere.
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        await PublishToTopic(dbEvent.DestinationTopic, outputJson);
                    }
                    
                    // The annotated image is sent only to ANNOTATED_IMAGE_TOPIC, as a PNG data
                    // URI, and never inside the JSON on DestinationTopic. If that parameter is
                    // empty, the drawing is made but not sent.
                    if (decodeOptions.EnableAnnotation && !string.IsNullOrEmpty(annotatedImageBase64))
                    {
                        var imageTopic = dbEvent.Parameters.GetValueOrDefault("ANNOTATED_IMAGE_TOPIC", "");
                        if (!string.IsNullOrEmpty(imageTopic))
                        {
                            await PublishToTopic(imageTopic, annotatedImageBase64);
                        }
                    }
                    
                    Status.RecordSuccess();
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, 
                        nameof(BarcodeRouteClient), nameof(DecodeBarcode), 
                        $"Barcode decoded successfully from image for event '{dbEvent.Name}' in route '{Name}'");
                }
                else
                {
                    // A picture without a barcode is not an error. The route publishes success
                    // false with a message, records a success in Status and writes no log entry.
                    var noBarcodeData = new
                    {
                        success = false,
                        message = "No barcode found in image",
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        route = Name,
                        @event = dbEvent.Name
                    };
                    
                    var noBarcodeJson = JsonConvert.SerializeObject(noBarcodeData);
                    
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        await PublishToTopic(dbEvent.DestinationTopic, noBarcodeJson);
                    }
                    
                    Status.RecordSuccess();
                }
            }
            catch (Exception ex)
            {
                // The exception is recorded as a Status error before the error JSON is published;
                // nothing is logged here.
                Status.RecordError(ex);
                
                var errorData = new
                {
                    success = false,
                    error = ex.Message,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    route = Name,
                    @event = dbEvent.Name
                };
                
                var errorJson = JsonConvert.SerializeObject(errorData);
                
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    await PublishToTopic(dbEvent.DestinationTopic, errorJson);
                }
            }
        }
        
/// <summary>
/// Builds an EncodeData from the payload and renders the barcode with ZXing at the requested size
/// and margin. It publishes the result on DestinationTopic as a PNG data URI, or as a PDF data URI
/// when OutputType is "PDF". Exceptions, such as text the chosen format cannot hold, become an
/// error JSON on the same topic.
/// </summary>
private async Task EncodeBarcode(string payload, DatabaseEvent dbEvent)
        {
            try
            {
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
                
                // The writer returns a new Bitmap that this method owns and disposes once the PDF
                // or PNG has been produced.
                using var bitmap = writer.Write(encodeData.Text);
                
                object outputData;
                
                // ParseEncodePayload upper-cases OutputType, so "pdf" also selects this branch.
                // Any other value falls to the PNG branch.
                if (encodeData.OutputType == "PDF")
                {
                    var pdfBase64 = await GeneratePdfBarcode(bitmap, encodeData);
                    
                    // width and height here are the requested values, not the measured size of the
                    // rendered bitmap or of the image placed in the PDF.
                    outputData = new
                    {
                        success = true,
                        text = encodeData.Text,
                        format = encodeData.Format,
                        outputType = "PDF",
                        imageData = $"data:application/pdf;base64,{pdfBase64}",
                        width = encodeData.Width,
                        height = encodeData.Height,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        route = Name,
                        @event = dbEvent.Name
                    };
                }
                else
                {
                    using var ms = new MemoryStream();
                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    var imageBase64 = Convert.ToBase64String(ms.ToArray());
                    
                    outputData = new
                    {
                        success = true,
                        text = encodeData.Text,
                        format = encodeData.Format,
                        outputType = "IMAGE",
                        imageData = $"data:image/png;base64,{imageBase64}",
                        width = encodeData.Width,
                        height = encodeData.Height,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        route = Name,
                        @event = dbEvent.Name
                    };
                }
                
                var outputJson = JsonConvert.SerializeObject(outputData);
                
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    await PublishToTopic(dbEvent.DestinationTopic, outputJson);
                }
            }
            catch (Exception ex)
            {
                var errorData = new
                {
                    success = false,
                    error = ex.Message,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    route = Name,
                    @event = dbEvent.Name
                };
                
                var errorJson = JsonConvert.SerializeObject(errorData);
                
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    await PublishToTopic(dbEvent.DestinationTopic, errorJson);
                }
            }
        }
        
        /// <summary>
        /// Defaults come from DecodeOptions when the event has no parameter dictionary. With a
        /// dictionary, a missing or unparsable ENABLE_ANNOTATION still means true and a missing or
        /// unparsable ANNOTATION_THICKNESS means 5, so annotation is on unless explicitly turned
        /// off. The color is looked up by name through Color.FromName, for example "Blue".
        /// </summary>
        private DecodeOptions ParseDecodeOptions(Dictionary<string, string> parameters)
        {
            var options = new DecodeOptions();
            
            if (parameters != null)
            {
                options.EnableAnnotation = bool.TryParse(
                    parameters.GetValueOrDefault("ENABLE_ANNOTATION", "true"), out var enable) ? enable : true;
                options.AnnotationColor = Color.FromName(
                    parameters.GetValueOrDefault("ANNOTATION_COLOR", "Red"));
                options.AnnotationThickness = int.TryParse(
                    parameters.GetValueOrDefault("ANNOTATION_THICKNESS", "5"), out var thickness) ? thickness : 5;
            }
            
            return options;
        }
        
        /// <summary>
        /// Expects JSON such as {"text":"ABC","format":"CODE_128","width":400}. That example yields
        /// text ABC, format CODE_128, width 400, height 300 and margin 0. Any failure falls back to
        /// encoding the whole payload as a 300x300 QR code image: plain text, a JSON array or
        /// number, or a key holding JSON null.
        /// </summary>
        private EncodeData ParseEncodePayload(string payload)
        {
            try
            {
                var jsonPayload = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                
                // JSON numbers arrive as boxed values and are read back through their text, so 400
                // parses, but 400.5 or "abc" gives the default. The format name is kept as given
                // and only resolved later by GetBarcodeFormat.
                return new EncodeData
                {
                    Text = jsonPayload.GetValueOrDefault("text", "").ToString(),
                    Format = jsonPayload.GetValueOrDefault("format", "QR_CODE").ToString(),
                    Width = int.TryParse(jsonPayload.GetValueOrDefault("width", "300").ToString(), out var w) ? w : 300,
                    Height = int.TryParse(jsonPayload.GetValueOrDefault("height", "300").ToString(), out var h) ? h : 300,
                    Margin = int.TryParse(jsonPayload.GetValueOrDefault("margin", "0").ToString(), out var m) ? m : 0,
                    OutputType = jsonPayload.GetValueOrDefault("output_type", "IMAGE").ToString().ToUpper(),
                    PdfOptions = ParsePdfOptions(jsonPayload)
                };
            }
            catch
            {
                return new EncodeData 
                { 
                    Text = payload, 
                    Format = "QR_CODE", 
                    Width = 300, 
                    Height = 300, 
                    Margin = 0,
                    OutputType = "IMAGE",
                    PdfOptions = new PdfOptions()
                };
            }
        }
        
        /// <summary>
        /// pdf_options must be a JSON object; any other value, or its absence, leaves every
        /// default. Each numeric key falls back on its own, so {"page_width":300} changes only the
        /// width. include_text and text_below are true when missing; otherwise they are true only
        /// for the text true in any case, so "yes" turns them off.
        /// </summary>
        private PdfOptions ParsePdfOptions(Dictionary<string, object> jsonPayload)
        {
            var pdfOptions = new PdfOptions();
            
            if (jsonPayload.ContainsKey("pdf_options"))
            {
                if (jsonPayload["pdf_options"] is Newtonsoft.Json.Linq.JObject pdfObj)
                {
                    pdfOptions.PageWidth = float.TryParse(pdfObj["page_width"]?.ToString(), out var pw) ? pw : 595f;
                    pdfOptions.PageHeight = float.TryParse(pdfObj["page_height"]?.ToString(), out var ph) ? ph : 842f;
                    pdfOptions.XPosition = float.TryParse(pdfObj["x_position"]?.ToString(), out var x) ? x : 50f;
                    pdfOptions.YPosition = float.TryParse(pdfObj["y_position"]?.ToString(), out var y) ? y : 750f;
                    pdfOptions.IncludeText = (pdfObj["include_text"]?.ToString().ToLower() ?? "true") == "true";
                    pdfOptions.TextBelow = (pdfObj["text_below"]?.ToString().ToLower() ?? "true") == "true";
                    pdfOptions.FontSize = float.TryParse(pdfObj["font_size"]?.ToString(), out var fs) ? fs : 12f;
                }
            }
            
            return pdfOptions;
        }
        
        /// <summary>
        /// With no configured filter, all 17 listed formats are allowed. A filter such as "qr_code,
        /// EAN_13, foo" is split on commas, trimmed and parsed case-insensitively into QR_CODE and
        /// EAN_13, with unknown names skipped. If nothing parses, the reader is limited to QR_CODE
        /// alone.
        /// </summary>
        private List<BarcodeFormat> GetSupportedFormats()
        {
            var defaultFormats = new List<BarcodeFormat> 
            { 
                BarcodeFormat.QR_CODE, BarcodeFormat.CODE_128, BarcodeFormat.CODE_39,
                BarcodeFormat.EAN_13, BarcodeFormat.EAN_8, BarcodeFormat.UPC_A,
                BarcodeFormat.UPC_E, BarcodeFormat.PDF_417, BarcodeFormat.DATA_MATRIX,
                BarcodeFormat.AZTEC, BarcodeFormat.ITF, BarcodeFormat.MSI,
                BarcodeFormat.PLESSEY, BarcodeFormat.CODABAR, BarcodeFormat.RSS_14,
                BarcodeFormat.RSS_EXPANDED, BarcodeFormat.MAXICODE
            };
            
            if (string.IsNullOrEmpty(_config.SupportedFormats))
            {
                return defaultFormats;
            }
            
            var formats = new List<BarcodeFormat>();
            var formatStrings = _config.SupportedFormats.Split(',', StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var formatString in formatStrings)
            {
                if (Enum.TryParse<BarcodeFormat>(formatString.Trim(), true, out var format))
                {
                    formats.Add(format);
                }
            }
            
            if (!formats.Any())
            {
                return new List<BarcodeFormat> { BarcodeFormat.QR_CODE };
            }
            
            return formats;
        }
        
        /// <summary>
        /// Case-insensitive, so "code_128" works. An unknown name becomes QR_CODE, while the JSON
        /// result still reports the name string that was requested.
        /// </summary>
        private BarcodeFormat GetBarcodeFormat(string formatString)
        {
            if (Enum.TryParse<BarcodeFormat>(formatString, true, out var format))
            {
                return format;
            }
            return BarcodeFormat.QR_CODE;
        }
        
        /// <summary>
        /// Publishing is synchronous. A failure is logged and swallowed, so the caller carries on;
        /// DecodeBarcode still records a success in Status.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, BarcodeClientId);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, 
                    nameof(BarcodeRouteClient), nameof(PublishToTopic), 
                    $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }
        
        /// <summary>
        /// Expects exactly two space-separated parts: a whole number and a unit, singular or
        /// plural, in any case. "2 hours" gives 7200 and "1 day" gives 86400. Missing parts, a
        /// non-integer count or an unknown unit all give 60.
        /// </summary>
        private int ParseScheduleToSeconds(string schedule)
        {
            var parts = schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return 60;
            
            if (!int.TryParse(parts[0], out int value)) return 60;
            
            return parts[1].ToLower() switch
            {
                "second" or "seconds" => value,
                "minute" or "minutes" => value * 60,
                "hour" or "hours" => value * 3600,
                "days" or "day" => value * 86400,
                _ => 60
            };
        }

        /// <summary>
        /// Reads the first route config whose type is BARCODE_CONFIG, in any case, and takes its
        /// SUPPORTED_FORMATS setting through RouteHandler, defaulting to empty. With no such
        /// config, the returned object has an empty filter, which GetSupportedFormats treats as all
        /// formats.
        /// </summary>
        public static BarcodeConfig GetBarcodeConfig(RouteProvider route)
        {
            var config = new BarcodeConfig();
            var cfg = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("BARCODE_CONFIG", StringComparison.OrdinalIgnoreCase));
            
            if (cfg != null)
            {
                config.SupportedFormats = RouteHandler.GetResolvedSetting(cfg.Settings, "SUPPORTED_FORMATS", "");
            }
            
            return config;
        }
        
        /// <summary>
        /// Runs synchronously and wraps its base64 result in a completed task. The barcode's
        /// top-left corner is placed at XPosition, YPosition in XGraphics coordinates. It is scaled
        /// down, but never up, to fit the area below that point and between equal side margins.
        /// </summary>
        private Task<string> GeneratePdfBarcode(Bitmap barcodeBitmap, EncodeData encodeData)
        {
            // Create the PDF document
            var document = new PdfSharp.Pdf.PdfDocument();
            
            // Add a page with the configured size
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(encodeData.PdfOptions.PageWidth);
            page.Height = XUnit.FromPoint(encodeData.PdfOptions.PageHeight);
            
            // Get graphics
            using var graphics = XGraphics.FromPdfPage(page);
            
            // Create XImage from barcode bitmap
            using var ms = new MemoryStream();
            barcodeBitmap.Save(ms, ImageFormat.Png);
            ms.Position = 0;
            var ximage = XImage.FromStream(ms);
            
            // Calculate safe drawing area
            double maxWidth = encodeData.PdfOptions.PageWidth - (encodeData.PdfOptions.XPosition * 2);
            // With the default options, this area is 595 - 2 * 50 = 495 points wide and 842 - 750
            // = 92 points high.
            double maxHeight = encodeData.PdfOptions.PageHeight - encodeData.PdfOptions.YPosition;
            
            // Calculate scaled dimensions while maintaining aspect ratio
            double imageWidth = ximage.PixelWidth;
            // Pixel counts are used one-to-one as point sizes before any scaling.
            double imageHeight = ximage.PixelHeight;
            
            if (imageWidth > maxWidth || imageHeight > maxHeight)
            {
                // Scale down to fit within available space
                var scaleX = maxWidth / imageWidth;
                var scaleY = maxHeight / imageHeight;
                // The smaller factor keeps the aspect ratio. A 300x300 barcode on default options
                // gets 495 / 300 = 1.65 and 92 / 300 ≈ 0.307, so it is drawn at about 92x92
                // points.
                var scale = Math.Min(scaleX, scaleY);
                
                imageWidth *= scale;
                imageHeight *= scale;
            }
            
            // Draw barcode image on PDF with custom dimensions and position
            graphics.DrawImage(ximage, 
                (double)encodeData.PdfOptions.XPosition, 
                (double)encodeData.PdfOptions.YPosition, 
                imageWidth, 
                imageHeight);
            
            // Add text if specified
            if (encodeData.PdfOptions.IncludeText)
            {
                var font = new XFont("Helvetica", (double)encodeData.PdfOptions.FontSize);
                var textSize = graphics.MeasureString(encodeData.Text, font);
                
                // Centres the text on the drawn image width, so text wider than the image starts
                // left of XPosition.
                var textX = encodeData.PdfOptions.XPosition + (imageWidth / 2) - (textSize.Width / 2);
                // TextBelow places the text 20 points under the image's bottom edge; otherwise it
                // goes 10 points above the top edge.
                var textY = encodeData.PdfOptions.TextBelow 
                    ? encodeData.PdfOptions.YPosition + imageHeight + 20 
                    : encodeData.PdfOptions.YPosition - 10;
                
                graphics.DrawString(encodeData.Text, font, XBrushes.Black, textX, textY);
            }
            
            // Save PDF to memory stream
            using var pdfMs = new MemoryStream();
            // The second argument leaves the stream open; its bytes are then base64-encoded.
            document.Save(pdfMs, false);
            
            return Task.FromResult(Convert.ToBase64String(pdfMs.ToArray()));
        }
        
        // Data classes
        private class EncodeData
        {
            /// <summary>
            /// These defaults equal the values ParseEncodePayload uses when a key is missing or the
            /// payload is not JSON.
            /// </summary>
            public string Text { get; set; } = "";
            public string Format { get; set; } = "QR_CODE";
            public int Width { get; set; } = 300;
            public int Height { get; set; } = 300;
            public int Margin { get; set; } = 0;
            public string OutputType { get; set; } = "IMAGE";
            public PdfOptions PdfOptions { get; set; } = new();
        }
        
        private class PdfOptions
        {
            /// <summary>
            /// All values are in PDF points. They apply when pdf_options is absent or not an
            /// object, and key by key when a key is missing or unparsable.
            /// </summary>
            public float PageWidth { get; set; } = 595; // A4 width in points
            public float PageHeight { get; set; } = 842; // A4 height in points
            public float XPosition { get; set; } = 50; // X coordinate on PDF
            public float YPosition { get; set; } = 750; // Y coordinate on PDF
            public bool IncludeText { get; set; } = true;
            public bool TextBelow { get; set; } = true;
            public float FontSize { get; set; } = 12;
        }
    }

    public class BarcodeConfig
    {
        /// <summary>
        /// Comma-separated ZXing format names. Empty means GetSupportedFormats returns its full
        /// default list.
        /// </summary>
        public string SupportedFormats { get; set; } = "";
    }
    
    public class DecodeOptions
    {
        /// <summary>
        /// Used as-is when the event has no parameter dictionary. ParseDecodeOptions applies the
        /// same values for missing keys, but an unknown color name goes through Color.FromName
        /// instead of falling back to Red.
        /// </summary>
        public bool EnableAnnotation { get; set; } = true;
        public Color AnnotationColor { get; set; } = Color.Red;
        public int AnnotationThickness { get; set; } = 5;
    }
}

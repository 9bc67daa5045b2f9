/*
 * Reads the most recently written file in the logs folder line by line, wraps each line with the
 * endpoint id as an event, and posts the events in batches to the endpoint SushiHelper picks for
 * the region. ProcessLogMessages keeps a running event count and byte total that reset after each
 * send. Each SendBatch is awaited before reading resumes, so batches go out one at a time in file
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;
using Newtonsoft.Json;

namespace VELLAREN.Core.Diagnostics
{
    public static class LogEventManager
    {
        /// <summary>
        /// A batch is sent before the event that would exceed this is added, so 1000 small lines go
        /// out as 495, 495, then 10 after the loop.
        /// </summary>
        private const int BATCH_SIZE = 495;
        /// <summary>
        /// Sums each event's own UTF-8 size, not the enclosing object; 2500-byte events flush at
        /// 395, since 395*2500+2500 reaches 990000.
        /// </summary>
        private const int PAYLOAD_SIZE_LIMIT_BYTES = 990000; // 990 KB (sum of all the events in a batch should not exceed this number)
        private const string DEFAULT_REGION = "us-east-1";
        private const string DEFAULT_ENDPOINT_ID = "cvpn-anonymous";

        public static async Task ProcessLogMessages(string region = DEFAULT_REGION,
            string cvpnEndpointId = DEFAULT_ENDPOINT_ID)
        {
            var sushiEndpoint = SushiHelper.GetSushiEndpoint(region);
            var directory = new DirectoryInfo(Logger.logsFolder);
            // Picks the file with the newest write time; First throws if the folder is empty, and
            // this happens before the try block.
            var latestLogfile = (from f in directory.GetFiles()
                                 orderby f.LastWriteTime descending
                                 select f).First();
            Log.Information($"Processing log file: {latestLogfile.FullName}");
            try
            {
                int currentBatchSize = 0;
                int currentPayloadSizeBytes = 0;
                List<EventData> logEvents = new List<EventData>();

                // FileShare.ReadWrite lets the file be opened while another handle still has it
                // open for writing.
                using (FileStream fileStream = new FileStream(latestLogfile.FullName, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader streamReader = new StreamReader(fileStream))
                    {
                        while (streamReader.Peek() > -1)
                        {
                            var logLine = streamReader.ReadLine();
                            // truncate the log line if the line is more than 1000 characters
                            if (logLine.Length > 0)
                            {
                                // A 1500-character line keeps its first 1000; empty lines are
                                // still sent, with an empty message.
                                logLine = logLine.Substring(0, Math.Min(logLine.Length, 1000));
                            }
                            
                            var logEvent = new EventData(new LogEvent(cvpnEndpointId, logLine));
                            var serializedLogEvent = JsonConvert.SerializeObject(logEvent);
                            // Escaping and multibyte characters count, since size is taken on the
                            // event's own JSON in UTF-8 bytes.
                            int lineSizeBytes = Encoding.UTF8.GetBytes(serializedLogEvent).Length;

                            // Keep dividing into batches and sending them on Sushi

                            if (currentBatchSize >= BATCH_SIZE || (currentPayloadSizeBytes + lineSizeBytes) >= PAYLOAD_SIZE_LIMIT_BYTES)
                            {
                                Log.Information($"Sending log batch with {logEvents.Count} events, {currentPayloadSizeBytes} bytes");
                                await SendBatch(logEvents, sushiEndpoint);
                                logEvents.Clear();
                                currentBatchSize = 0;
                                currentPayloadSizeBytes = 0;
                            }
                            logEvents.Add(logEvent);
                            currentBatchSize += 1;
                            currentPayloadSizeBytes += lineSizeBytes;
                        }
                    }
                }

                // Send remaining log events
                if (logEvents.Count > 0)
                {
                    Log.Information($"Sending log batch with {logEvents.Count} events, {currentPayloadSizeBytes} bytes");
                    await SendBatch(logEvents, sushiEndpoint);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occurred in processing logs");
                throw ex;
            }
        }

        /// <summary>
        /// Builds a new handler chain and HttpClient per batch; HttpRetryHandler makes up to three
        /// attempts, waiting after 5xx or 429, and throws SystemException on other failures or when
        /// attempts run out.
        /// </summary>
        public static async Task SendBatch(List<EventData> events, string sushiEndpoint)
        {
            
            var eventBatch = new EventBatch(events);
            string eventBatchJSON = JsonConvert.SerializeObject(eventBatch);
            Log.Debug($"eventBatchJSONLength {eventBatchJSON.Length}");
            using (var eventBatchContent = new StringContent(
                eventBatchJSON, Encoding.UTF8, "application/json"))
            {
                using (var httpClientHandler = new HttpClientHandler())
                {
                    using (var retryHandler = new HttpRetryHandler(httpClientHandler))
                    {
                        using (HttpClient client = new HttpClient(retryHandler))
                        {
                            using (HttpResponseMessage response =
                                await client.PostAsync(sushiEndpoint, eventBatchContent))
                            {
                                // Reached only for a success status, since the retry handler
                                // throws on anything else.
                                Log.Information("Successfully sent log batch");
                                Log.Debug($"Response message: {response}");
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
}

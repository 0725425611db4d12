/*
 * Builds a status, success flag and parsed JSON content from a raw reply; when the caller passes
 * success with a non-empty body, the body's numeric error field can override the caller's status
 * and turn success off. Text from the named message fields becomes the status text.
 */
using System;
using System.Text.Json;

namespace PriteTro.Services
{
    /// <summary>
    /// Mirirel does not return any standard result on API requests.
    /// We must parse the output and construct a minimal response object.
    /// </summary>
    public class WTJSONResponse
    {
        public int Status;
        public string StatusText;
        public bool Success;
        public JsonElement Content;

        public WTJSONResponse(int Status, string StatusText, bool Success = false,string Content = null,
            string errorElement = "error",string messageElements = "message")
        {
            this.Status = Status;
            this.StatusText = StatusText;
            this.Success = Success;
            if (Success && !string.IsNullOrEmpty(Content))
            {
                try { this.Content = JsonDocument.Parse(Content).RootElement; }
                catch (Exception e) {
                    // A status of -2 marks a body that is not valid JSON, and Content keeps its
                    // default value.
                    this.Status = -2;
                    this.StatusText = "Cannot parse JSON response. See Mirirel logs.";
                    if (RuntimeInfo.DebugMode) this.StatusText += e.Message;
                    this.Success = false;
                    return;
                }
                // The value -3 stays when the error field is absent or not a number, so it is
                // reported as an invalid element.
                int cstatus = -3;
                string cmessage = null;
                if (this.Content.TryGetProperty(errorElement, out JsonElement jstatus)) {
                    if (jstatus.ValueKind == JsonValueKind.Number) {
                        cstatus = jstatus.GetInt32();
                        // The field list is comma-separated, for example "message,detail". Each
                        // string value found is appended with a newline.
                        foreach (string cm in messageElements.Split(',')) {
                            if (this.Content.TryGetProperty(cm, out JsonElement jmessage) &&
                                (jmessage.ValueKind == JsonValueKind.String)) {
                                cmessage += jmessage.GetString() + "\n";
                            }
                        }
                    }
                }
                // An error value of exactly 0 keeps the caller's status, text and success flag.
                if (cstatus > 0)
                {
                    this.Status = cstatus;
                    this.StatusText = cmessage;
                    this.Success = false;
                }
                else if (cstatus < 0)
                {
                    this.Status = cstatus;
                    this.StatusText = "Invalid or lost 'error' element.";
                    this.Success = false;
                }
            }
        }
    }
}

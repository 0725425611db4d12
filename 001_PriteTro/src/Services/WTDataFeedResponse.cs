/*
 * Wraps a data-feed reply as a status code, status text, success flag and parsed XML. The
 * constructor parses the body only for a successful reply. The document's error element then
 * decides the outcome, so a successful transport can still end as a failure.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Xml.Linq;
using System.Security.Cryptography.X509Certificates;
using PriteTro.Resources;
using System.Net.Security;

namespace PriteTro.Services
{
    public class WTDataFeedResponse
    {
        public int Status;
        public string StatusText;
        public bool Success;
        public XDocument Content;
        public WTDataFeedResponse(int Status, string StatusText, bool Success = false, string Content = null)
        {
            this.Status = Status;
            this.StatusText = StatusText;
            this.Success = Success;
            // Parsing happens only when Success is true and the content is not empty. Otherwise
            // the given status is kept and Content stays null.
            if (Success && !string.IsNullOrEmpty(Content))
            {
                try
                {
                    this.Content = XDocument.Parse(Content);
                }
                catch (Exception e)
                {
                    // -2 marks a body that cannot be parsed. The exception message is appended
                    // only in debug mode.
                    this.Status = -2;
                    this.StatusText = "Cannot parse XML response. See Mirirel logs.";
                    if (RuntimeInfo.DebugMode)
                    {
                        this.StatusText = this.StatusText + e.Message;
                    }
                    this.Success = false;
                    return;
                }
                // -3 stays in place when there is no error element, and the check below turns it
                // into a failure.
                int errorValue = -3;
                string errorText = null;
                XElement el_error = this.Content.Root.Element("error");
                if (el_error != null)
                {
                    var attr = el_error.Attribute("value");
                    if (attr != null)
                    {
                        if (!int.TryParse(attr.Value, out errorValue)) errorValue = -3;
                        errorText = el_error.Value;
                    }
                    else
                    {
                        // Without a value attribute, the code comes from the element text and the
                        // message from messageText. int.TryParse sets 0 when the text is not a
                        // number, so for example <error>abc</error> counts as success.
                        int.TryParse(el_error.Value, out errorValue);
                        errorText = this.Content.Root.Element("messageText")?.Value;
                    }
                }

                // Positive codes are server errors carrying their text. Negative codes mean a
                // missing or bad element. A code of 0 keeps the reply successful.
                if (errorValue > 0)
                {
                    this.Status = errorValue;
                    this.StatusText = errorText;
                    this.Success = false;
                }
                else if (errorValue < 0)
                {
                    this.Status = errorValue;
                    this.StatusText = "Invalid or lost 'error' element.";
                    this.Success = false;
                }

            }

            // Any failed reply with status 500 gets a fixed message in place of its text, whether
            // that status was passed in or set from the error element.
            if (!this.Success && this.Status == 500)
            {
                this.StatusText = "Ошибка подключения к серверу";
            }
        }
    }
}

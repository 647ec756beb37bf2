/*
 * Reads SMS connection settings from a per-user, 32-bit registry key and sends one text message
 * through the provider picked by the Supplier value. It then ends the process with an exit code
 * taken from the provider's reply. Creating SendClass runs SendAsync to completion and passes its
 * result straight to Environment.Exit, so the constructor never returns normally. Supplier 2 sends
 * an HTTP GET with query parameters, 3 posts a form, and 4 uses the Twilio library; any other
 * value sends nothing and exits with 0.
 */
using System;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Win32;
using Twilio;
using Twilio.Types;
using System.Collections.Generic;

namespace SysaNia
{
    public class SendClass : ApplicationContext
    {
        public SendClass()
        {
            // GetAwaiter().GetResult() blocks until SendAsync finishes and rethrows the original
            // exception instead of an AggregateException.
            Environment.Exit(SendAsync().GetAwaiter().GetResult());
        }

        public static async System.Threading.Tasks.Task<int> SendAsync()
        {
            // =============== get the connection details from the registry ==========================
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).OpenSubKey(@"Software\Norvarix\Kalut-Kfula\ZenmetorSys", true);
            // Every value read here must exist, because each is converted with ToString without a
            // null check.
            string MainUrl = key.GetValue("MainUrl").ToString();
            string SiteUrl = key.GetValue("SiteUrl").ToString();
            string UserName = key.GetValue("UserName").ToString();
            string PassWord = key.GetValue("PassWord").ToString();
            string SenderCell = key.GetValue("SenderCell").ToString();
            string CellPhone = key.GetValue("CellPhone").ToString();
            string Message = key.GetValue("Message").ToString();
            string AccountNo = key.GetValue("AccountNo").ToString();
            // Convert.ToInt32 turns a missing value into 0, which matches no case, so nothing is
            // sent.
            int Supplier = Convert.ToInt32(key.GetValue("Supplier"));
            key.Close();
            // Stays 0 for an unmatched Supplier or a Twilio message that is not queued.
            int returnint = 0;

            // =============== send the message ==========================
            string Url = "";
            string result_string = null;
            switch (Supplier)
            {
                case 2:
                    // Only the parameters are percent-escaped, so a message "a b" becomes "a%20b";
                    // MainUrl and SiteUrl are joined raw, so SiteUrl must carry any needed "/"
                    // separator.
                    Url = MainUrl + SiteUrl + "?UserName=" + Uri.EscapeDataString(UserName) + "&ApiToken=" + Uri.EscapeDataString(PassWord) + "&SenderCellNumber=" + Uri.EscapeDataString(SenderCell);
                    Url = Url + "&CellNumber=" + Uri.EscapeDataString(CellPhone) + "&MessageString=" + Uri.EscapeDataString(Message);
                    using (var httpClient = new HttpClient())
                    {
                        using (var response = await httpClient.GetAsync(Url))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                result_string = await response.Content.ReadAsStringAsync();
                            }
                        }
                    }
                    // A non-success status leaves result_string null, which converts to 0; a
                    // non-numeric body throws FormatException.
                    returnint = Convert.ToInt32(result_string);
                    break;
                //  BulkSMS.com
                case 3:
                    // The scheme is added here, so MainUrl for this supplier is a bare host name,
                    // unlike case 2.
                    Url = "https://" + MainUrl + SiteUrl;
                    // OR-ing adds TLS 1.2 to the protocols already enabled without removing any,
                    // and the setting applies to the whole process.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    var values =
                        new List<KeyValuePair<string, string>>
                        {
                            new KeyValuePair<string, string>("account", AccountNo),
                            new KeyValuePair<string, string>("user", UserName),
                            new KeyValuePair<string, string>("pass", PassWord),
                            new KeyValuePair<string, string>("from", SenderCell),
                            new KeyValuePair<string, string>("to", CellPhone),
                            new KeyValuePair<string, string>("text", Message),
                            new KeyValuePair<string, string>("port", "BULKSMS")
                        };

                    using (var content = new FormUrlEncodedContent(values))
                    {
                        using (var httpClient = new HttpClient())
                        {
                            using (var response = await httpClient.PostAsync(Url, content))
                            {
                                if (response.IsSuccessStatusCode)
                                {
                                    result_string = await response.Content.ReadAsStringAsync();
                                }
                            }
                        }
                    }
                    returnint = Convert.ToInt32(result_string);
                    break;
                // Twilio.com
                case 4:
                    // For Twilio, the stored user name and password serve as the account SID and
                    // auth token.
                    var accountSid = UserName;
                    var authToken = PassWord;
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;    // Twilio insists on TLS1.2
                    TwilioClient.Init(accountSid, authToken);
                    var message = Twilio.Rest.Api.V2010.Account.MessageResource.CreateAsync(
                        to: new PhoneNumber(CellPhone),
                        from: new PhoneNumber(SenderCell),
                        body: Message);

                    // .Result blocks until the create call ends and wraps failures in an
                    // AggregateException; only the exact status "queued" counts as success.
                    if (message.Result.Status.ToString() == "queued")
                    {
                        returnint = 1;
                    }
                    break;
            }
            return returnint;
        }
    }
}

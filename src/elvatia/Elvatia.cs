using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RestSharp;
using Newtonsoft.Json;


namespace elvatia
{
    /// <summary>
    /// Talks to the booking API and keeps one refresh token per application name in a JSON file.
    /// Every step is logged to the console and to a log file.
    /// </summary>
    class Elvatia
    {
        /// <summary>
        /// This is a relative path, so it is resolved against the current working directory, not
        /// the executable's folder.
        /// </summary>
        private const string tokenFile = "elvatia-tokens.json";
        private const string bookingsFile = "elvatia-bookings.json";
        /// <summary>
        /// Base address of the booking API, taken from ELVATIA_API_URL when it is set.
        /// </summary>
        private static readonly string apiUrl = Environment.GetEnvironmentVariable("ELVATIA_API_URL") ?? "https://beds24.com/api/v2";
        private Dictionary<string, string> tokens;
        private Dictionary<string, string> data;
        public int AuthSetup(string inviteToken, string application)
        {

            
            //Do authsetup
            
           
            try
            {
                var client = new RestClient(apiUrl + "/authentication/setup");
                client.Timeout = Timeout.Infinite;
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "application/json");
                request.AddHeader("deviceName", "test");
                // The invite code is sent as a header, not a query parameter. It is single-use, so
                // repeating a run with the same code will not produce a fresh refresh token.
                request.AddHeader("code", inviteToken);
                IRestResponse response = client.Execute(request);
                // Any HTTP status is accepted here. Failure is detected only through the "success"
                // field of the body.
                Log("Setup response received: " + response.StatusCode);
                //Get refresh token from result
                data = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
                //got and error
                if (data.ContainsKey("success"))
                {
                    // The body must be a flat JSON object. A nested value, an empty body or a body
                    // that is not JSON throws, and the method then returns 5.
                    if (data["success"] == "false")
                    {
                        // Both "code" and "error" must be present, or the lookup throws and the
                        // method returns 5 instead of 3.
                        Log("Error (" + data["code"] + ") " + data["error"]);
                        // The token file is left untouched on this path.
                        return 3;
                    }
                }
                //get current Elvatia tokens
                tokens = new Dictionary<string, string>();
                //if token file already exists load existing saved records first
                if (File.Exists(tokenFile))
                {
                    string json = File.ReadAllText(tokenFile);
                    try
                    {
                        // If parsing fails, tokens stays empty. The rewrite below then drops every
                        // other application's saved token.
                        tokens = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    }
                    catch (Exception e)
                    {
                        Log("file corrupt overwriting " + e.Message);
                    }
                    //if the application passed is already in the list the overwrite it otherwise add it
                    if (tokens.ContainsKey(application)) tokens[application] = data["refreshToken"];
                    else tokens.Add(application, data["refreshToken"]);
                }
                else tokens.Add(application, data["refreshToken"]);
                //write token file out
                try
                {
                    // Getting here requires a "refreshToken" field in the response; without it the
                    // lookups above throw and the method returns 5. The whole dictionary is
                    // written back, one entry per application name.
                    string output = JsonConvert.SerializeObject(tokens, Formatting.Indented);
                    File.WriteAllText(tokenFile, output);
                }
                catch (Exception e)
                {
                    Log("Error writing file:" + e.Message);
                    // Exit code 4 means a token was obtained but not saved. The invite code cannot
                    // be reused to recover it.
                    return 4;
                }
                Log("Success");
            }
            catch (Exception e)
            {
                Log("General Error " + e.Message);
                // Exit code 5 covers network, parsing and missing-field failures raised anywhere
                // above.
                return 5;
            }
            // Zero is returned only after the token file has been written.
            return 0;
        }
        /// <summary>
        /// Exchanges the refresh token saved for the application in the token file for an access
        /// token. The raw response body is printed and returned without parsing.
        /// </summary>
        public string AuthToken(string application)
        {
            tokens = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(tokenFile));
            var client = new RestClient(apiUrl + "/authentication/token");
            client.Timeout = Timeout.Infinite;
            var request = new RestRequest(Method.GET);
            request.AddHeader("Accept", "application/json");
            request.AddHeader("refreshToken", tokens[application]);
            IRestResponse response = client.Execute(request);
            Console.WriteLine(response.Content);
            return response.Content;
        }
        /// <summary>
        /// Requests the first page of bookings modified since a fixed moment, or the page that
        /// pageLink names, prints the raw body to the console and returns the page read.
        /// </summary>
        public Reservations GetReservations(string accessToken, string pageLink = null)
        {
            var client = new RestClient(pageLink ?? apiUrl + "/bookings?modifiedFrom=2022-04-15 00:00:00");
            client.Timeout = Timeout.Infinite;
            var request = new RestRequest(Method.GET);
            request.AddHeader("token", accessToken);
            request.AddHeader("accept", "application/json");
            IRestResponse response = client.Execute(request);
            Console.WriteLine(response.Content);
            return JsonConvert.DeserializeObject<Reservations>(response.Content);
        }
        //https://beds24.com/api/v2/bookings?
        //id
        //propertyId
        //apiSource
        //masterId
        //roomId
        //unitId
        //roomQty
        //status
        //arrival
        //departure
        //numAdult
        //numChild
        //title
        //firstName
        //lastName
        //email
        //phone
        //mobile
        //fax
        //company
        //address
        //city
        //state
        //postcode
        //country
        //country2
        //arrivalTime
        //voucher
        //comments
        //notes
        //message
        //groupNote
        //custom1
        //custom2
        //custom3
        //custom4
        //custom5
        //custom6
        //custom7
        //custom8
        //custom9
        //custom10
        //flagColor
        //flagText
        //lang
        //price
        //deposit
        //tax
        //commission
        //refererEditable
        //invoiceeId
        //invoiceItems
        //infoItems
        //guests
        //subStatus
        //statusCode
        //rateDescription
        //stripeToken
        //offerId
        //referer
        //reference
        //apiReference
        //apiMessage
        //allowChannelUpdate
        //allowAutoAction
        //allowReview
        //cancelUntil
        //bookingTime
        //modifiedTime
        //cancelTime
        //actions
        //notifyGuest
        //notifyHost
        //assignBooking
        //checkAvailability


        /// <summary>
        /// Fetches every page of bookings with an access token for the application and writes them
        /// to the bookings file. Returns 0 once the file is written and 5 on any failure.
        /// </summary>
        public int downloadBookings(string application)
        {
            try
            {
                //Get an access token from the saved refresh token
                data = JsonConvert.DeserializeObject<Dictionary<string, string>>(AuthToken(application));
                string accessToken = data["token"];
                Log("Access token received");
                //Fetch each page in turn while the API says there is a next one
                List<Datum> bookings = new List<Datum>();
                Reservations page = null;
                do
                {
                    page = GetReservations(accessToken, page?.pages.nextPageLink);
                    bookings.AddRange(page.data);
                    Log("Bookings page received: " + page.data.Count + " bookings");
                }
                while (page.pages.nextPageExists);
                string output = JsonConvert.SerializeObject(bookings, Formatting.Indented);
                File.WriteAllText(bookingsFile, output);
                Log("Downloaded " + bookings.Count + " bookings to " + bookingsFile);
            }
            catch (Exception e)
            {
                Log("General Error " + e.Message);
                return 5;
            }
            return 0;
        }
        /// <summary>
        /// The console line is written first, so the message still shows when the file write fails.
        /// File errors are reported but never stop the program. The log folder must already exist
        /// under the working directory, because AppendAllText does not create directories.
        /// </summary>
        public static void Log(string message)
        {
            Console.WriteLine(message);
            // Local time to the second, so entries within the same second share a timestamp.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string logEntry = timestamp + ": " + message + "\n";
            try
            {
                File.AppendAllText(Path.Combine("log", "elvatia.log"), logEntry);
            }
            catch (Exception e)
            {
                Console.WriteLine("error writing to log " + e.Message);
            }
            
        }
    }
    /// <summary>
    /// Paging details of a bookings response. When nextPageExists is true, nextPageLink points to
    /// the following page.
    /// </summary>
    public class Pages
    {
        public bool nextPageExists { get; set; }
        public string nextPageLink { get; set; }
    }

    public class InvoiceItem
    {
        public int id { get; set; }
        public string type { get; set; }
        public int bookingId { get; set; }
        public int invoiceeId { get; set; }
        public string description { get; set; }
        public string status { get; set; }
        public int qty { get; set; }
        public int amount { get; set; }
        public int lineTotal { get; set; }
        public double vatRate { get; set; }
        public int createdBy { get; set; }
        public DateTime createTime { get; set; }
    }

    public class InfoItem
    {
        public string code { get; set; }
        public string text { get; set; }
        public int bookingId { get; set; }
        public int id { get; set; }
        public DateTime createTime { get; set; }
    }

    public class Guest
    {
    }

    public class Actions
    {
        public bool notifyGuest { get; set; }
        public bool notifyHost { get; set; }
        public bool assignBooking { get; set; }
        public bool checkAvailability { get; set; }
    }

    /// <summary>
    /// One booking as returned by the bookings endpoint. The property names match the JSON fields
    /// exactly.
    /// </summary>
    public class Datum
    {
        public int id { get; set; }
        public int propertyId { get; set; }
        public string apiSource { get; set; }
        public int masterId { get; set; }
        public int roomId { get; set; }
        public int unitId { get; set; }
        public int roomQty { get; set; }
        public string status { get; set; }
        public string arrival { get; set; }
        public string departure { get; set; }
        public int numAdult { get; set; }
        public int numChild { get; set; }
        public string title { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string mobile { get; set; }
        public string fax { get; set; }
        public string company { get; set; }
        public string address { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postcode { get; set; }
        public string country { get; set; }
        public string country2 { get; set; }
        public string arrivalTime { get; set; }
        public string voucher { get; set; }
        public string comments { get; set; }
        public string notes { get; set; }
        public string message { get; set; }
        public string groupNote { get; set; }
        public string custom1 { get; set; }
        public string custom2 { get; set; }
        public string custom3 { get; set; }
        public string custom4 { get; set; }
        public string custom5 { get; set; }
        public string custom6 { get; set; }
        public string custom7 { get; set; }
        public string custom8 { get; set; }
        public string custom9 { get; set; }
        public string custom10 { get; set; }
        public string flagColor { get; set; }
        public string flagText { get; set; }
        public string lang { get; set; }
        public double price { get; set; }
        public double deposit { get; set; }
        public double tax { get; set; }
        public double commission { get; set; }
        public string refererEditable { get; set; }
        public int invoiceeId { get; set; }
        public List<InvoiceItem> invoiceItems { get; set; }
        public List<InfoItem> infoItems { get; set; }
        public List<Guest> guests { get; set; }
        public string subStatus { get; set; }
        public int statusCode { get; set; }
        public string rateDescription { get; set; }
        public string stripeToken { get; set; }
        public int offerId { get; set; }
        public string referer { get; set; }
        public string reference { get; set; }
        public string apiReference { get; set; }
        public string apiMessage { get; set; }
        public string allowChannelUpdate { get; set; }
        public string allowAutoAction { get; set; }
        public string allowReview { get; set; }
        public DateTime cancelUntil { get; set; }
        public DateTime bookingTime { get; set; }
        public DateTime modifiedTime { get; set; }
        public DateTime cancelTime { get; set; }
        public Actions actions { get; set; }
    }

    /// <summary>
    /// Top-level shape of a bookings response. Here data holds only the current page, and count and
    /// pages describe the paging.
    /// </summary>
    public class Reservations
    {
        public bool success { get; set; }
        public string type { get; set; }
        public int count { get; set; }
        public Pages pages { get; set; }
        public List<Datum> data { get; set; }
    }
    
}

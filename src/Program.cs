/*
 * Reads a semicolon-separated input file from a working directory, signs in to a REST API for a
 * token, then opens and finishes one transaction with two PUT requests. It writes fields from the
 * final answer to a text file in the same directory. Main parses the fields into static strings
 * that StartTransaction and FinishTransaction read, so parsing must finish before either call.
 * Both calls get the sign-in token as a bearer header. Start must run before finish because the
 * two requests send revisions 1 and 2 of the same transaction.
 */
using System;
using Newtonsoft.Json;
using RestSharp;
using System.IO;

namespace DotnetSDKDemo
{
    public class Demo
    {
        /// <summary>
        /// Default directory for both the input and output files; Main replaces it with the first
        /// command-line argument when one is given.
        /// </summary>
        public static string path = "C:\\Phileas";
        public static string API_KEY;
        public static string API_SECRET;
        public static string TSS_ID;
        public static string CLIENT_ID;
        public static string TX_ID;
        public static string metadata;
        public static string vat_rate;
        public static string payment_type;
        public static string amount;
        /// <summary>
        /// When the KASSENSICHV_API environment variable is set, it replaces the default base
        /// address for every request.
        /// </summary>
        public static string API_BASE = Environment.GetEnvironmentVariable("KASSENSICHV_API") ?? "https://kassensichv-middleware.fiskaly.com/api/v2";
        public static void Main(string[] args)
        {
            // Each pass assigns args[0], so the result is the same as a single check for at least
            // one argument.
            for (int i = 0; i < args.Length; i++)
            {
                path = args[0]; 
            }
            // Fields are read in the order key;secret;TSS;client;transaction;VAT rate;payment
            // type;amount. If a ';' is missing, IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException.
            string file_content = File.ReadAllText(Path.Combine(path, "Beleg_DE.txt"));
            int searchStrIndex = file_content.IndexOf(";");
            API_KEY = file_content.Substring(0, searchStrIndex);
            // Length of the text after the separator; for "ab;cd" the index is 2, rest is 5 - 2 -
            // 1 = 2, and the remainder becomes "cd".
            int rest = file_content.Length - searchStrIndex - 1;
            file_content = file_content.Substring(searchStrIndex + 1, rest);

            searchStrIndex = file_content.IndexOf(";");
            API_SECRET = file_content.Substring(0, searchStrIndex);
            rest = file_content.Length - searchStrIndex - 1;
            file_content = file_content.Substring(searchStrIndex + 1, rest);

            // Sign-in runs after only the first two fields are read, so a malformed later field
            // fails after the token has already been fetched.
            var client = new RestClient(API_BASE + "/auth");

            // -1 disables the request timeout, so an unresponsive server blocks the call.
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            // Values are inserted as they are, so the key and secret must not contain quotes or
            // backslashes for the body to stay valid JSON.
            var body = @"{" + "\n" +
            @"	""api_key"": """ + API_KEY + @"""," + "\n" +
            @"	""api_secret"": """ + API_SECRET + @"""" + "\n" +
            @"}";

            request.AddParameter("application/json", body, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);

            // A failed sign-in (an HTTP error or no answer) stops the run before any transaction.
            if (!response.IsSuccessful)
                throw new Exception("Signing in failed: " + response.StatusCode + " " + response.Content, response.ErrorException);
            // Only access_token is read from the sign-in answer.
            a_token A = JsonConvert.DeserializeObject<a_token>(response.Content);
            string auth_token = A.access_token;

            searchStrIndex = file_content.IndexOf(";");
            TSS_ID = file_content.Substring(0, searchStrIndex);
            rest = file_content.Length - searchStrIndex - 1;
            file_content = file_content.Substring(searchStrIndex + 1, rest);

            searchStrIndex = file_content.IndexOf(";");
            CLIENT_ID = file_content.Substring(0, searchStrIndex);
            rest = file_content.Length - searchStrIndex - 1;
            file_content = file_content.Substring(searchStrIndex + 1, rest);

            searchStrIndex = file_content.IndexOf(";");
            TX_ID = file_content.Substring(0, searchStrIndex);
            rest = file_content.Length - searchStrIndex - 1;
            file_content = file_content.Substring(searchStrIndex + 1, rest);

            searchStrIndex = file_content.IndexOf(";");
            vat_rate = file_content.Substring(0, searchStrIndex);
            rest = file_content.Length - searchStrIndex - 1;
            file_content = file_content.Substring(searchStrIndex + 1, rest);

            searchStrIndex = file_content.IndexOf(";");
            payment_type = file_content.Substring(0, searchStrIndex);
            rest = file_content.Length - searchStrIndex - 1;
            file_content = file_content.Substring(searchStrIndex + 1, rest);

            // Everything after the seventh ';' is the amount; CRLF and surrounding whitespace are
            // stripped, while a trailing ';' ends up in the JSON body unchanged.
            amount = file_content.Replace("\r\n", string.Empty).Trim();

            // If starting fails the program throws before finishing, so no receipt file is
            // written.
            try
            {
                Demo.StartTransaction(auth_token);
            }
            catch (Exception e)
            {
                throw new Exception("Starting the transaction failed: " + e.Message, e);
            }

            // Failures while finishing stop the program with an error.
            try
            {
                Demo.FinishTransaction(auth_token);
            }
            catch (Exception e)
            {
                throw new Exception("Finishing the transaction failed: " + e.Message, e);
            }
        }

        /// <summary>
        /// Opens the transaction by sending revision 1 with state ACTIVE, using TSS_ID, TX_ID and
        /// CLIENT_ID as set by Main.
        /// </summary>
        public static void StartTransaction(string bearer)
        {
                var client = new RestClient(API_BASE + "/tss/" + TSS_ID + "/tx/" + TX_ID + "?tx_revision=1");
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/json");

                request.AddHeader("Authorization", "Bearer " + bearer);
                var body = @"{" + "\n" +
@"	""state"": ""ACTIVE""," + "\n" +
@"	""client_id"": """ + CLIENT_ID + @"""" + "\n" +
@"}";

                request.AddParameter("application/json", body, ParameterType.RequestBody);
                // An HTTP error or no answer throws, so the caller does not proceed to
                // FinishTransaction.
                IRestResponse response = client.Execute(request);
                if (!response.IsSuccessful)
                    throw new Exception(response.StatusCode + " " + response.Content, response.ErrorException);
        }

        /// <summary>
        /// Closes the same transaction as revision 2 with state FINISHED and a receipt, then saves
        /// selected fields of the answer to KassensichV.txt.
        /// </summary>
        public static void FinishTransaction(string bearer)
        {
            var client = new RestClient(API_BASE + "/tss/" + TSS_ID + "/tx/" + TX_ID + "?tx_revision=2");
            var request = new RestRequest(Method.PUT);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + bearer);
            // The same amount fills both the per-VAT-rate list and the per-payment-type list, so
            // the receipt has one entry in each, both carrying the full total.
            var body = @"{" + "\n" +
@"	""schema"": {" + "\n" +
@"		""standard_v1"": {" + "\n" +
@"			""receipt"": {" + "\n" +
@"				""receipt_type"": ""RECEIPT""," + "\n" +
@"				""amounts_per_vat_rate"": [" + "\n" +
@"					{" + "\n" +
@"						""vat_rate"": """ + vat_rate + @"""," + "\n" +
@"						""amount"": """ + amount + @"""" + "\n" +
@"					}" + "\n" +
@"				]," + "\n" +
@"				""amounts_per_payment_type"": [" + "\n" +
@"					{" + "\n" +
@"						""payment_type"": """ + payment_type + @"""," + "\n" +
@"						""amount"": """ + amount + @"""" + "\n" +
@"					}" + "\n" +
@"				]" + "\n" +
@"			}" + "\n" +
@"		}" + "\n" +
@"	}," + "\n" +
@"	""state"": ""FINISHED""," + "\n" +
@"	""client_id"": """ + CLIENT_ID + @"""" + "\n" +
@"}";
            request.AddParameter("application/json", body, ParameterType.RequestBody);

            IRestResponse response = client.Execute(request);

            // Property names of a_qrcode and signature must match the answer's JSON keys for the
            // values used below to be filled.
            a_qrcode response_obj = JsonConvert.DeserializeObject<a_qrcode>(response.Content);

            // Builds one line of label;value pairs separated by ';'. Signature, serial, algorithm,
            // key and QR data are quoted, while number, times and counter are not.
            string require_PDF = "\"number\";" + response_obj.number + ";" +
                    "\"time_start\";" + response_obj.time_start + ";" +
                    "\"time_end\";" + response_obj.time_end + ";" +
                    "\"signature\";" + "\"value\";\"" + response_obj.signature.value + "\";" +
                    "\"certificate_serial\";\"" + response_obj.tss_serial_number + "\";" +
                    "\"counter\";" + response_obj.signature.counter + ";" +
                    "\"algorithm\";\"" + response_obj.signature.algorithm + "\";" +
                    "\"public_key\";\"" + response_obj.signature.public_key + "\";" +
                    "\"qr_code_data\";\"" + response_obj.qr_code_data + "\"";
            // Overwrites any earlier KassensichV.txt in the same directory the input was read
            // from.
            File.WriteAllText(Path.Combine(path, "KassensichV.txt"), require_PDF);
        }

        /// <summary>
        /// Holds the sign-in answer; Json.NET fills access_token by name and by default ignores any
        /// other keys.
        /// </summary>
        public class a_token
        {
            public string access_token { get; set; }

        } //class a_token

        /// <summary>
        /// Maps the finish answer; any key absent from the JSON leaves its property null.
        /// </summary>
        public class a_qrcode
        {
            public string qr_code_data { get; set; }
            public signature signature { get; set; }
            public string number { get; set; }
            public string time_start { get; set; }
            public string time_end { get; set; }
            public string tss_serial_number { get; set; }
            public string client_serial_number { get; set; }
            public string client_id { get; set; }
            public string state { get; set; }

        } //class a_qrcode

        /// <summary>
        /// Nested signature object of the finish answer. Counter is declared as string, so a
        /// numeric JSON value is converted to its text form.
        /// </summary>
        public class signature
        {
            public string value { get; set; }
            public string algorithm { get; set; }
            public string counter { get; set; }
            public string public_key { get; set; }

        } // class signature


    } // class Demo
} // namespace DotnetSDKDemo

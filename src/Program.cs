/*
 * Bridges an Indego mower web API and an FHEM server. Main logs in with HTTP Basic credentials,
 * keeps the returned context id, serial number and mower state in one shared IndegoData object,
 * and every 30 seconds pushes that state to FHEM as "set"/"setreading" lines over a fresh TCP
 * connection. A TcpServer raises ReceiveCommand for incoming text commands, which are turned into
 * PUT requests on the same state resource and followed by a state refresh. The static
 * authentication flag is shared by the polling loop and the command path: any failed login or
 * state read clears it, so the next cycle logs in again.
 */
using System;
using System.Collections.Generic;

namespace BoschIndego2fhem
{
    /// <summary>
    /// Holds all program logic as static members; m_indegoData must be created before any command
    /// handler or HTTP helper touches it, which Main does first.
    /// </summary>
    class Program
    {
       
        /// <summary>
        /// Never returns: the polling loop is infinite and only the TCP server's callback runs
        /// beside it.
        /// </summary>
        static void Main(string[] args)
        {
            // Created before the TCP server starts, so a command arriving at once finds a non-null
            // data object.
            m_indegoData = new IndegoData();

            //TCP Server starten
            TcpServer tcpServer = new TcpServer(BoschIndego2fhem.Properties.Settings.Default.CommandIPAddress,BoschIndego2fhem.Properties.Settings.Default.CommandPort);

            //TCP Receive Event anbinden
            tcpServer.ReceiveCommand += new TcpServer.ReceiveCommandDelegate(TcpServer_ReceiveCommand);
            
            tcpServer.Start();

            // One cycle takes about 30 s when login and state read succeed, and about 5.5 min when
            // a state read fails, because both the 30 s sleep and the 5 min sleep run.
            while (true)
            {
                Console.WriteLine(string.Format("\n{0} Reading Mower data ...",DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString()));
                // A successful login is reused across cycles; a new login is only attempted after
                // something reset the flag to false.
                if (!authentication)
                    authentication = getHttpAuthentication();

                if (authentication)
                {
                    // The state read result replaces the login flag, so a failed read forces a
                    // fresh login next cycle. If the context id is empty, no read happens and the
                    // previous values are sent again.
                    if (!string.IsNullOrEmpty(m_indegoData.ContextID))
                        authentication = getHttpState();

                     //Daten an FHEM senden
                    List<string> fhemCommands = new List<string>();
                    // The FHEM batch is built and sent even when the state read just failed, so
                    // FHEM then receives the values of the last successful read. The first "set"
                    // line and the DeviceMessage reading carry the same text.
                    fhemCommands.Add(string.Format("set {0} {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.DeviceMessage()));
                    fhemCommands.Add(string.Format("setreading {0} DeviceStatus {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.State));
                    fhemCommands.Add(string.Format("setreading {0} DeviceMessage {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.DeviceMessage()));
                    fhemCommands.Add(string.Format("setreading {0} MowedTimestamp {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.MowedTimestamp));
                    fhemCommands.Add(string.Format("setreading {0} SerialNumber {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.SerialNo));
                    fhemCommands.Add(string.Format("setreading {0} Completed {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.Completed));
                    fhemCommands.Add(string.Format("setreading {0} MapTimestamp {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.MapTimestamp));
                    fhemCommands.Add(string.Format("setreading {0} MapUpdateAvailable {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.MapUpdateAvailable));
                    fhemCommands.Add(string.Format("setreading {0} RuntimeTotalOperate {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.RuntimeTotalOperate));
                    fhemCommands.Add(string.Format("setreading {0} RuntimeTotalCharge {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.RuntimeTotalCharge));
                    fhemCommands.Add(string.Format("setreading {0} RuntimeSessionOperate {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.RuntimeSessionOperate));
                    fhemCommands.Add(string.Format("setreading {0} RuntimeSessionCharge {1}\n", BoschIndego2fhem.Properties.Settings.Default.fhemDummyDeviceName, m_indegoData.RuntimeSessionCharge));

                    // Each batch opens its own connection; a connect or write error is only logged
                    // inside SendTcpData and does not stop the loop.
                    SendTcpData(fhemCommands);
                    
                    //ein paar Sekunden schlafen
                    System.Threading.Thread.Sleep(30000);    
                }
                // Checked again after the block above, because getHttpState may have just cleared
                // the flag.
                if (!authentication)
                {
                    Console.WriteLine("Error getting State, we will wait for 5 minutes ...");
                    //5 Minuten schlafen
                    System.Threading.Thread.Sleep(300000);
                }
            }

        }

        /// <summary>
        /// Callback for text received by the TcpServer; matching is exact and case-sensitive, so
        /// "setmow" falls to the default branch. Exceptions are logged and swallowed so a bad
        /// command cannot escape into the server.
        /// </summary>
        static void TcpServer_ReceiveCommand(string command)
        {
            try
            {

               // Each known command maps to a state word placed in the PUT body: SETMOW to "mow",
               // SETPAUSE to "pause", SETRETURN to "returnToDock".
               switch (command)
                {
                    case "SETMOW":
                        {
                            string commandstring = "mow";
                            Console.WriteLine(string.Format("Befehl {0} erkannt!\n", command));
                            // Commands are dropped until at least one login has stored a non-empty
                            // context id, since the PUT needs it as a header and the serial number
                            // in its path.
                            if (!string.IsNullOrEmpty(m_indegoData.ContextID))
                                putHttpCommand(commandstring);
                            break;
                        }
                    case "SETPAUSE":
                        {
                            string commandstring = "pause";
                            Console.WriteLine(string.Format("Befehl {0} erkannt!\n", command));
                            if (!string.IsNullOrEmpty(m_indegoData.ContextID))
                                putHttpCommand(commandstring);
                            break;
                        }
                    case "SETRETURN":
                        {
                            string commandstring = "returnToDock";
                            Console.WriteLine(string.Format("Befehl {0} erkannt!\n", command));
                            if (!string.IsNullOrEmpty(m_indegoData.ContextID))
                                putHttpCommand(commandstring);
                            break;
                        }
                    default:
                        {
                            Console.WriteLine(string.Format("Unbekannter Befehl {0}!\n", command));
                            break;
                        }
                }


            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in ReceiveCommand! " + ex.Message);
            }

        }

        /// <summary>
        /// Posts the credentials to "authenticate" and, on success, stores contextId, userId and
        /// alm_sn from the JSON reply into m_indegoData. Returns false on an empty body, an
        /// unsuccessful status or any exception, leaving earlier values in place.
        /// </summary>
        static private bool getHttpAuthentication()
        {
            try
            {
                Console.WriteLine("\nPost Authenticate ...");

                //Rest Client
                var client = new RestSharp.RestClient(BoschIndego2fhem.Properties.Settings.Default.IndegoApiUrl);
                // The user name and password come from application settings and are sent as an
                // HTTP Basic header on this request only, since a new client is built each call.
                client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(BoschIndego2fhem.Properties.Settings.Default.IndegoUser, BoschIndego2fhem.Properties.Settings.Default.IndegoPassword);
                // The JSON body sends fixed device fields with an empty serial number; the serial
                // number used later comes from the reply.
                RestSharp.RestRequest request = new RestSharp.RestRequest("authenticate",RestSharp.Method.POST);
                //JSon Body
                request.AddJsonBody(new
                {
                    serialNumber = "",
                    device = "Android",
                    os_version = "4.0",
                    device_uuid = "unknown",
                    device_name = "unknown"
                });


                //Execute
                var response = client.Execute(request);

                Console.WriteLine("Response Status: " + response.ResponseStatus);
                Console.WriteLine("Response Description: " + response.StatusDescription);
                Console.WriteLine("Response Error Message: " + response.ErrorMessage);
                Console.WriteLine("Response Error Message: " + response.ErrorMessage);

                // Content is the raw reply text; on a transport failure it may be empty, which the
                // next check treats as failure.
                string jsonString = response.Content;
                // A refused login (an HTTP error status) or empty content counts as a failed login.
                // Context id, user id and serial number keep their previous values.
                if (jsonString == string.Empty || !response.IsSuccessful)
                    return false;

                // Fields are read through dynamic access, so a missing field yields null rather
                // than an error and the stored value becomes null.
                dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
                m_indegoData.ContextID = data.contextId;
                m_indegoData.UserID = data.userId;
                m_indegoData.SerialNo = data.alm_sn;

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Authentication: " + ex.Message);
                return false;
            }
       

        }

        /// <summary>
        /// Reads the mower state resource for the stored serial number, copies the fields into
        /// m_indegoData and prints the result. Returns false on an empty body, an unsuccessful
        /// status or any exception, for example when the nested runtime object is missing.
        /// </summary>
        static private bool getHttpState()
        {
            try
            {
                Console.WriteLine("\nGet State ...");
                //REST Client
                var client = new RestSharp.RestClient(BoschIndego2fhem.Properties.Settings.Default.IndegoApiUrl);
                // The path embeds SerialNo as given by the last login, e.g. "alms/123/state" for
                // serial "123".
                RestSharp.RestRequest request = new RestSharp.RestRequest(string.Format("alms/{0}/state", m_indegoData.SerialNo), RestSharp.Method.GET);
                
                // The context id from the last login authorises the request; a stale id makes the
                // call fail and Main then logs in again.
                request.AddHeader("x-im-context-id", m_indegoData.ContextID);
                 
                //Objekt mit den JSON Daten
                var response = client.Execute(request);

                string jsonString = response.Content;
                Console.WriteLine("Content: " + jsonString.ToString());
                Console.WriteLine("Response Status: " + response.ResponseStatus);
                Console.WriteLine("Response Description: " + response.StatusDescription);
                Console.WriteLine("Response Error Message: " + response.ErrorMessage);

                // A refused read (an HTTP error status) or empty content counts as a failure. The
                // values from the last successful read are kept.
                if (jsonString == string.Empty || !response.IsSuccessful)
                    return false;
                //JSON deserialisieren
                dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
                
                // Each assignment passes the JSON value through the property setters below, which
                // parse timestamps and runtimes into doubles.
                m_indegoData.State = data.state;
                m_indegoData.Completed = data.mowed;
                m_indegoData.MowedTimestamp = data.mowed_ts;
                m_indegoData.MapTimestamp = data.mapsvgcache_ts;
                m_indegoData.MapUpdateAvailable = data.map_update_available;
                // Runtimes come from nested runtime.total and runtime.session objects; the setters
                // divide them by 60 before storing.
                m_indegoData.RuntimeTotalOperate = data.runtime.total.operate;
                m_indegoData.RuntimeTotalCharge = data.runtime.total.charge;
                m_indegoData.RuntimeSessionOperate = data.runtime.session.operate;
                m_indegoData.RuntimeSessionCharge = data.runtime.session.charge;

                Console.WriteLine(m_indegoData.ToString());

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error State: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends one state word to the mower, logging in first if needed, and returns true only if
        /// one of at most three PUT attempts succeeds. A state read follows whether or not the PUT
        /// worked, refreshing m_indegoData but not the login flag.
        /// </summary>
        static private bool putHttpCommand(string command)
        {
            try
            {
                bool retVal = false;
                

                Console.WriteLine("\nPUT Command ...");
                // Runs on the command callback, so it may log in while the polling loop also uses
                // the shared flag and data.
                if (!authentication)
                    authentication = getHttpAuthentication();

                if (authentication)
                {
                    //Rest Client
                    var client = new RestSharp.RestClient(BoschIndego2fhem.Properties.Settings.Default.IndegoApiUrl);
                    // Uses the same resource as the state read, but with PUT, and the body
                    // {"state": command}.
                    RestSharp.RestRequest request = new RestSharp.RestRequest(string.Format("alms/{0}/state", m_indegoData.SerialNo), RestSharp.Method.PUT);
                    request.AddHeader("x-im-context-id", m_indegoData.ContextID);
                    request.AddJsonBody(new
                    {
                        state = command
                    });
                   

                    //maximal drei mal versuchen

                        for (int i = 0; i <= 2; i++)
                        {
                            //JSON Objekt mit den Daten
                            var response = client.Execute(request);

                            // The same request object is re-executed on each attempt; an
                            // unsuccessful status leads to the next attempt with no delay, up to
                            // three in total.
                            string jsonString = response.Content;
                            Console.WriteLine("Content: " + jsonString.ToString());
                            Console.WriteLine("Response Status: " + response.ResponseStatus);
                            Console.WriteLine("Response Description: " + response.StatusDescription);
                            Console.WriteLine("Response Error Message: " + response.ErrorMessage);

                            if (response.IsSuccessful)
                            {
                                Console.WriteLine("CMD Completed!!!");
                                retVal = true;
                                break;
                            }
                        }

                    //Status abfragen
                    getHttpState();
                }

                // Still false when login failed or all three attempts failed.
                return retVal;

            }
            catch (Exception ex)
            {
                
                Console.WriteLine("Error sending Command! " + ex.Message);
                return false;

            }
        }

        /// <summary>
        /// Zeitwert von Java in .NET Zeitwert umwandeln
        /// </summary>
        public static DateTime ConvertIntDateTime(double d)
        {
            // The 1970-01-01 date is treated as UTC and shifted to local time, then the
            // milliseconds are added; e.g. d = 3,600,000 gives one hour after the epoch in local
            // time, and d = 0 gives the epoch itself.
            return TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1)).AddMilliseconds(d);
        }

        /// <summary>
        /// Writes each line of the batch to the FHEM address from settings over one TCP connection,
        /// which is closed when the batch is done. An exception stops the batch, so lines after the
        /// failing one are not sent.
        /// </summary>
        public static void SendTcpData(List<string> data)
        {
            try
            {
                using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                {
                    client.Connect(BoschIndego2fhem.Properties.Settings.Default.fhemIPAddress, BoschIndego2fhem.Properties.Settings.Default.fhemIPPort);
                    foreach (var item in data)
                    {
                        // GetStream returns the connection's single stream, so fetching it per
                        // line writes to the same stream each time.
                        System.IO.Stream stream = client.GetStream();

                        System.Text.ASCIIEncoding asen = new System.Text.ASCIIEncoding();
                        // Each line is forced onto exactly one line: trailing newlines are
                        // removed, inner CR and LF become spaces, one newline is appended, and ";"
                        // is doubled, which FHEM reads as a literal semicolon rather than a
                        // command separator. ASCII encoding turns non-ASCII characters into "?".
                        string command = item.TrimEnd('\n').Replace("\r", " ").Replace("\n", " ").Replace(";", ";;") + "\n";
                        byte[] ba = asen.GetBytes(command);
                        stream.Write(ba, 0, ba.Length);
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error tcp send data: " + ex.Message);
            }
        }

        #region "Member"

        /// <summary>
        /// Single shared state object, written by login, state reads and command handling and read
        /// by the FHEM sender.
        /// </summary>
        private static IndegoData m_indegoData = null;
        /// <summary>
        /// True after a successful login; cleared by a failed login or a failed state read in Main.
        /// </summary>
        private static bool authentication = false;
        
        #endregion

        /// <summary>
        /// Klasse mit den Daten vom Mäher
        /// </summary>
        public class IndegoData
        {
            /// <summary>
            /// Raw millisecond values since 1970; formatted as local date and time on read.
            /// </summary>
            private double mowedTimestamp;
            private double mapTimestamp;

            public string ContextID { get; set; }

            public string UserID { get; set; }

            public string SerialNo { get; set; }

            public string State { get; set; }

            public string Completed { get; set; }

            /// <summary>
            /// The setter parses the API text as a double, with 0 if parsing fails; the getter
            /// formats it via ConvertIntDateTime, so an unparsable value shows the 1970 epoch date.
            /// </summary>
            public string MowedTimestamp 
            {
                get
                {
                    DateTime retVal = ConvertIntDateTime(mowedTimestamp);
                    return retVal.ToShortDateString() + " " + retVal.ToLongTimeString();
                }
                set
                {
                    // TryParse uses the current culture, so the accepted number format depends on
                    // the machine's locale.
                    if (!Double.TryParse(value, out mowedTimestamp))
                        mowedTimestamp = 0;
                } 
            }

            public string MapTimestamp 
            {
                get
                {
                    DateTime retVal = ConvertIntDateTime(mapTimestamp);
                    return retVal.ToShortDateString() + " " + retVal.ToLongTimeString();
                }
                set
                {
                    if (!Double.TryParse(value, out mapTimestamp))
                        mapTimestamp = 0;
                } 
            }

            public string MapUpdateAvailable { get; set; }

            /// <summary>
            /// Stores the parsed value divided by 60 and shows it with two decimals and "h"; e.g.
            /// "90" becomes 1.5 and reads "1.50 h", while unparsable text becomes "0.00 h". The
            /// other three runtime properties work the same way.
            /// </summary>
            public string RuntimeTotalOperate 
            {
                get
                {
                    return string.Format("{0:0.00} h", runtimeTotalOperate);
                }
                set
                {
                    // TryParse writes the field directly, so the division runs on the parsed value
                    // and a failure resets it to 0.
                    if (Double.TryParse(value, out runtimeTotalOperate))
                        runtimeTotalOperate /= 60;
                    else
                        runtimeTotalOperate = 0;
                } 
            }

            public string RuntimeTotalCharge 
            {
                get
                {
                    return string.Format("{0:0.00} h", runtimeTotalCharge);
                }
                set
                {
                    if (Double.TryParse(value, out runtimeTotalCharge))
                        runtimeTotalCharge /= 60;
                    else
                        runtimeTotalCharge = 0;
                } 
            }

            public string RuntimeSessionOperate 
            {
                get
                {
                    return string.Format("{0:0.00} h", runtimeSessionOperate);
                }
                set
                {
                   if (Double.TryParse(value, out runtimeSessionOperate))
                        runtimeSessionOperate /= 60;
                    else
                        runtimeSessionOperate = 0;
                } 
            }

            public string RuntimeSessionCharge 
            {
                get
                {
                    return string.Format("{0:0.00} h", runtimeSessionCharge);
                }
                set
                {
                    if (Double.TryParse(value, out runtimeSessionCharge))
                        runtimeSessionCharge /= 60;
                    else
                        runtimeSessionCharge = 0;
                } 
            }
            /// <summary>
            /// Turns the numeric State code into readable text. Non-numeric State, including null,
            /// returns State followed by " unknown"; a number not listed returns "unknown".
            /// </summary>
            public string DeviceMessage()
            {
                //das State umwandeln
                int iState = 0;
                // For example State "513" parses to 513 and gives "Mowing", while "abc" gives "abc
                // unknown".
                if (!Int32.TryParse(State, out iState))
                    return State + " unknown";
                else
                {
                    // The codes fall into bands: 257–263 docked, 513–519 on the lawn, 769–776
                    // returning, 1025–1026 and 1281 special modes.
                    switch (iState)
                    {
                        case 0:
                            return "Reading status";
                        case 257:
                            return "Charging";
                        case 258:
                            return "Docked";
                        case 259:
                            return "Docked - Software update";
                        case 260:
                        case 261:
                            return "Docked";
                        case 262:
                            return "Docked - Loading map";
                        case 263:
                            return "Docked - Saving map";
                        case 513:
                            return "Mowing";
                        case 514:
                            return "Relocalising";
                        case 515:
                            return "Loading map";
                        case 516:
                            return "Learning lawn";
                        case 517:
                            return "Pause";
                        case 518:
                            return "Border cut";
                        case 519:
                            return "Idle in lawn";
                        case 769:
                        case 770:
                        case 771:
                        case 772:
                        case 773:
                        case 774:
                        case 775:
                        case 776:
                            return "Returning to dock";
                        case 1025:
                            return "Diagnostic mode";
                        case 1026:
                            return "End of live";
                        case 1281:
                            return "Software update";
                        default:
                            return "unknown";
                    }

                }
            }

            /// <summary>
            /// Backing fields for the four runtime properties; they hold hours, already divided by
            /// 60.
            /// </summary>
            private double runtimeTotalOperate = 0;
            private double runtimeTotalCharge = 0;
            private double runtimeSessionOperate = 0;
            private double runtimeSessionCharge = 0;

            public override string ToString()
            {

                // Argument 10 (Completed) is placed at the end of the list but printed fourth, so
                // reordering the arguments must keep the placeholder numbers matched.
                return String.Format("Indego Status: SerNo: {0}, State: {1}, DeviceMessage: {2}, Completed: {10}, MowedTimestamp: {3}, MapTimestamp: {4}, MapUpdateAvailable: {5}, RuntimeTotalOperate: {6}, RuntimeTotalCharge {7}, RuntimeSessionOperate {8}, RuntimeSessionCharge: {9}",
                    this.SerialNo,
                    this.State,
                    this.DeviceMessage(),
                    this.MowedTimestamp,
                    this.MapTimestamp,
                    this.MapUpdateAvailable,
                    this.RuntimeTotalOperate,
                    this.RuntimeTotalCharge,
                    this.RuntimeSessionOperate,
                    this.RuntimeSessionCharge,
                    this.Completed);
            }

           
        }

    }
}

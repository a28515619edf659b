/*
 * Turns command-line arguments into a dictionary and dispatches on the action parameter, either to
 * store a refresh token obtained from an invite token or to download bookings. The chosen call's
 * return value becomes the exit code. Keys written as key=value are lowercased, while arguments
 * without '=' are stored as given with an empty value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace cm_elvatia
{
    class Program
    {
        static int Main(string[] args)
        {
            elvatia.Elvatia.Log("Starting program");
            elvatia.Elvatia.Log(System.Environment.CommandLine);
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (string param in args)
            {
                
                if (!param.Contains("="))
                {
                    // Dictionary.Add throws on a repeated key, so passing the same argument twice
                    // ends the program with an exception.
                    parameters.Add(param, "");
                }
                else
                {
                    // A split limit of 2 keeps any later '=' in the value, so "token=ab=c" gives
                    // key "token" and value "ab=c".
                    string[] pieces = param.Split(new char[] { '=' }, 2);
                    parameters.Add(pieces[0].ToLower(), pieces[1]);
                }

            }
            elvatia.Elvatia connector = new elvatia.Elvatia();
            //Getting tokens
            if (parameters.ContainsKey("action"))
            {
                if (parameters["action"].ToLower() == "invite-token")
                {
                    elvatia.Elvatia.Log("get tokens from invite-token");
                    
                    if (!parameters.ContainsKey("token") || !parameters.ContainsKey("application"))
                    {
                        elvatia.Elvatia.Log("Error token and application are required parameters");
                        return 1;
                    }
                    string token = parameters["token"];
                    // Both actions lowercase the application name, so the key saved in the token
                    // file matches the one read later, whatever case was typed.
                    string application = parameters["application"].ToLower(); 
                    return connector.AuthSetup(token, application);
                }
                if (parameters["action"].ToLower() == "download-bookings")
                {
                    elvatia.Elvatia.Log("download bookings");

                    if (!parameters.ContainsKey("application"))
                    {
                        elvatia.Elvatia.Log("Error application is a required parameter");
                        return 1;
                    }
                    return connector.downloadBookings(parameters["application"].ToLower());
                }
            }
            
            // Exit code 2 means no recognised action was given. Code 1 means a required parameter
            // is missing. Codes 0 and 3–5 come from AuthSetup, and codes 0 and 5 from
            // downloadBookings.
            return 2;
        }
    }
}

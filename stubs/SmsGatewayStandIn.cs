// Base of the SMS gateways' stand-ins: each serves the URL of its configuration parameter in the data file, accepts
// the account that the data file's global configuration gives it, and keeps each message it accepts; a GET of /messages
// gives back the messages kept.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public abstract class SmsGatewayStandIn : HttpStandIn
    {
        public class Sms
        {
            public string Number { get; set; }
            public string Text { get; set; }
            public string Sender { get; set; }
        }

        private JObject data;

        /// <summary>Every message accepted, in order.</summary>
        public List<Sms> Messages { get; } = new List<Sms>();

        /// <summary>The configuration parameter that holds the gateway's URL.</summary>
        protected abstract string UrlParameter { get; }

        public override string UrlFrom(JObject data)
        {
            this.data = data;
            return Parameter(UrlParameter);
        }

        /// <summary>The global value of a configuration parameter of the data file.</summary>
        protected string Parameter(string name)
        {
            return (string)(data["ConfigurationParameter"] as JArray)?
                .FirstOrDefault(p => (string)p["ParamName"] == name && (p["BankId"] == null || p["BankId"].Type == JTokenType.Null))?["ParamValue"];
        }

        /// <summary>Whether the fields carry the account that the two configuration parameters give.</summary>
        protected bool Accepts(Dictionary<string, string> fields, string userField, string passwordField, string userParameter, string passwordParameter)
        {
            return fields.TryGetValue(userField, out string user) && user == Parameter(userParameter)
                && fields.TryGetValue(passwordField, out string password) && password == Parameter(passwordParameter);
        }

        /// <summary>Takes one request sent to the gateway: checks its account and keeps the message it accepts.</summary>
        protected abstract (int Status, string Body) Take(Call call);

        protected sealed override (int Status, string Body) Handle(Call call)
        {
            if (call.Method == "GET" && call.Path == "/messages")   // a run reads back the messages kept
            {
                lock (Messages) return (200, JArray.FromObject(Messages).ToString());
            }
            return Take(call);
        }

        protected void Keep(string number, string text, string sender)
        {
            lock (Messages) Messages.Add(new Sms { Number = number, Text = text, Sender = sender });
        }

        /// <summary>The fields of a query string or a form body.</summary>
        protected static Dictionary<string, string> Fields(string encoded)
        {
            return (encoded ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Split(new[] { '=' }, 2))
                .ToDictionary(f => Uri.UnescapeDataString(f[0]), f => f.Length > 1 ? Uri.UnescapeDataString(f[1].Replace('+', ' ')) : "");
        }
    }
}

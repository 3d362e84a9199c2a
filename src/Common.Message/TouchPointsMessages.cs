namespace Common.Message.IntegrationMessages.ADCBTouchPoints
{
    public partial class SharedReq
    {
        /// <summary>The card the request is about, in the card hosts' JSON form.</summary>
        public CardHostReq Card { get; set; }

        public override System.Type ResponseType => typeof(SharedRes<object>);

        /// <summary>The request as JSON for the communication log, its card as the card's own log form.</summary>
        public override string ToString()
        {
            var json = Newtonsoft.Json.Linq.JObject.FromObject(this);
            // Card.ToString() must return a JSON object, or JObject.Parse throws and the request
            // cannot be logged. A null card stays as the serializer wrote it.
            if (Card != null) json["Card"] = Newtonsoft.Json.Linq.JObject.Parse(Card.ToString());
            return json.ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    /// <summary>The TouchPoints host's answer: its JSON as it came.</summary>
    public class SharedRes<T> : ExternalResponseBase
    {
        public string ResponseStr { get; set; }
    }

    /// <summary>A card's points balance as the TouchPoints host answers it.</summary>
    public class BalanceRes
    {
        public string success { get; set; }
        public BalanceDetails response { get; set; }
    }

    public class BalanceDetails
    {
        public string totalTouchPoints { get; set; }
        public string equivalentAmount { get; set; }
        public string errorDesc { get; set; }
    }
}

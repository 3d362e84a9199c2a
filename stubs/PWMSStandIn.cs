// Stand-in for PWMS, the mobile wallet switch: opens a merchant transfer for each QR order it is sent (after checking
// the order's secure hash with the channel's secret key), keeps it with its status, and answers the EMV QR payload
// that a wallet pays it by. A wallet's payment (action Pay: the transfer, the payer's number, name and scheme) marks the
// transfer paid; a status inquiry (GetTransactionStatus, signed like the order) answers from the transfer it holds; a
// refund (RefundRequest, signed like the order) pays a paid transfer's amount, or less, back to its payer. A request to
// pay (SendRequestToPay, signed over the wallet's number, the transfer and the channel) is kept on the transfer it names
// and answered with the name and scheme of the wallet it goes to, one of the data file's PWMSWallet wallets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class PWMSStandIn : HttpStandIn
    {
        public class MerchantTransfer
        {
            public long TxnId { get; set; }
            public string MID { get; set; }
            public string TID { get; set; }
            public decimal Amount { get; set; }
            public string ReferenceNumber { get; set; }
            public string OrderId { get; set; }
            public string ISOQR { get; set; }
            public string Status { get; set; }
            public string ExternalTxnId { get; set; }
            public string SenderNumber { get; set; }
            public string SenderName { get; set; }
            public string SenderScheme { get; set; }
            public decimal Refunded { get; set; }
            /// <summary>The wallet number that a request to pay asked to pay this transfer.</summary>
            public string RequestedFrom { get; set; }
        }

        public class Wallet
        {
            public string Number { get; set; }
            public string Name { get; set; }
            public string Scheme { get; set; }
        }

        private string secretKey;

        /// <summary>The merchant transfers opened, in order.</summary>
        public List<MerchantTransfer> Transfers { get; } = new List<MerchantTransfer>();

        public List<Wallet> Wallets { get; } = new List<Wallet>();

        public override string UrlFrom(JObject data)
        {
            if (data["PWMSWallet"] is JArray wallets)
            {
                Wallets.AddRange(wallets.ToObject<List<Wallet>>());
            }
            secretKey = Parameter(data, "CubePwmsSecretKey");
            return Parameter(data, "PWMSServiceUrl");
        }

        protected override (int Status, string Body) Handle(Call call)
        {
            var request = JObject.Parse(call.Body);
            switch (call.Path.Substring(call.Path.LastIndexOf('/') + 1))
            {
                case "StartMerchantTransfer":
                    return (200, StartMerchantTransfer(request, call.Headers.TryGetValue("Accept-Language", out string lang) ? lang : "en-US").ToString());
                case "GetTransactionStatus":
                    return (200, GetTransactionStatus(request).ToString());
                case "Pay":
                    return (200, Pay(request).ToString());
                case "SendRequestToPay":
                    return (200, SendRequestToPay(request).ToString());
                case "RefundRequest":
                    return (200, Refund(request, call.Headers.TryGetValue("Accept-Language", out string language) ? new CultureInfo(language) : CultureInfo.InvariantCulture).ToString());
                default:
                    return (404, new JObject { ["Success"] = false, ["Message"] = "Unknown action." }.ToString());
            }
        }

        /// <summary>Whether the request's SecureHash is the HMAC of the data keyed with the channel's secret key.</summary>
        private bool Signed(JObject request, string data)
        {
            return string.Equals(HmacSha256(data, secretKey ?? ""), (string)request["SecureHash"], StringComparison.OrdinalIgnoreCase);
        }

        private MerchantTransfer Find(JToken txnId)
        {
            lock (Transfers)
            {
                return Transfers.FirstOrDefault(t => t.TxnId == (long)txnId);
            }
        }

        private JObject GetTransactionStatus(JObject request)
        {
            if (!Signed(request, "ChannelId=" + request["ChannelId"] + "&transactionId=" + request["TxnId"]))
            {
                return new JObject { ["Success"] = false, ["Message"] = "Invalid secure hash." };
            }
            var transfer = Find(request["TxnId"]);
            if (transfer == null)
            {
                return new JObject { ["Success"] = false, ["Message"] = "Transaction not found." };
            }
            return new JObject
            {
                ["Success"] = true,
                ["Message"] = transfer.Status,
                ["TxnStatus"] = transfer.Status == "Paid" ? 1 : 0,
                ["ExternalTxnId"] = transfer.ExternalTxnId,
                ["SenderNumber"] = transfer.SenderNumber,
                ["SenderName"] = transfer.SenderName,
                ["SenderScheme"] = transfer.SenderScheme
            };
        }

        private JObject Refund(JObject request, CultureInfo culture)
        {
            decimal amount = (decimal)request["Amount"];
            string data = "Amount=" + amount.ToString("N2", culture) + "&ChannelId=" + request["ChannelId"] + "&MID=" + request["MID"];
            if (!Signed(request, data))
            {
                return new JObject { ["Success"] = false, ["Message"] = "Invalid secure hash." };
            }
            lock (Transfers)
            {
                var transfer = Transfers.FirstOrDefault(t => t.ExternalTxnId != null && t.ExternalTxnId == (string)request["TahweelTxnId"] && t.MID == (string)request["MID"]);
                if (transfer == null || transfer.Status == "Pending")
                {
                    return new JObject { ["Success"] = false, ["Message"] = "No paid transfer to refund." };
                }
                if (amount <= 0 || transfer.Refunded + amount > transfer.Amount)
                {
                    return new JObject { ["Success"] = false, ["Message"] = "The refund is more than the transfer." };
                }
                transfer.Refunded += amount;
                transfer.Status = transfer.Refunded == transfer.Amount ? "Refunded" : "PartiallyRefunded";
                return new JObject
                {
                    ["Success"] = true,
                    ["ExternalTxnId"] = "PWR" + transfer.TxnId.ToString("D10") + "-" + transfer.Refunded.ToString("0.00", CultureInfo.InvariantCulture),
                    ["ReceiverName"] = transfer.SenderName,
                    ["ReceiverAccountNumber"] = transfer.SenderNumber,
                    ["ReceiverScheme"] = transfer.SenderScheme,
                    ["TxnDate"] = DateTime.Now.ToString("yyMMddHHmmss")
                };
            }
        }

        private JObject SendRequestToPay(JObject request)
        {
            string data = "ChannelId=" + request["ChannelId"] + "&InitiatedTransactionId=" + request["MobileTransactionId"] + "&MobileNumber=" + request["To"];
            if (!Signed(request, data))
            {
                return new JObject { ["Success"] = false, ["Message"] = "Invalid secure hash." };
            }
            var transfer = Find(request["MobileTransactionId"]);
            if (transfer == null || transfer.Status != "Pending")
            {
                return new JObject { ["Success"] = false, ["Message"] = "No pending transfer." };
            }
            var wallet = Wallets.FirstOrDefault(w => w.Number == (string)request["To"]);
            if (wallet == null)
            {
                return new JObject { ["Success"] = false, ["Message"] = "Wallet not found." };
            }
            transfer.RequestedFrom = wallet.Number;
            return new JObject { ["Success"] = true, ["Message"] = "Request to pay sent.", ["ReceiverName"] = wallet.Name, ["ReceiverScheme"] = wallet.Scheme };
        }

        /// <summary>A wallet pays a pending transfer.</summary>
        private JObject Pay(JObject request)
        {
            var transfer = Find(request["TxnId"]);
            if (transfer == null || transfer.Status != "Pending")
            {
                return new JObject { ["Success"] = false, ["Message"] = "No pending transfer." };
            }
            transfer.Status = "Paid";
            transfer.ExternalTxnId = "PW" + transfer.TxnId.ToString("D10");
            transfer.SenderNumber = (string)request["SenderNumber"];
            transfer.SenderName = (string)request["SenderName"];
            transfer.SenderScheme = (string)request["SenderScheme"];
            return new JObject { ["Success"] = true, ["ExternalTxnId"] = transfer.ExternalTxnId };
        }

        private JObject StartMerchantTransfer(JObject request, string language)
        {
            decimal amount = (decimal)request["Amount"];
            // The caller hashes the amount as its culture (the request's language) writes it.
            string data = "Amount=" + amount.ToString("N2", new CultureInfo(language)) + "&ChannelId=" + request["ChannelId"] + "&MID=" + request["MID"];
            if (secretKey == null || !Signed(request, data))
            {
                return new JObject { ["Success"] = false, ["Message"] = "Invalid secure hash." };
            }
            lock (Transfers)
            {
                var transfer = new MerchantTransfer
                {
                    TxnId = Transfers.Count + 1,
                    MID = (string)request["MID"],
                    TID = (string)request["TID"],
                    Amount = amount,
                    ReferenceNumber = (string)request["ReferenceNumber"],
                    OrderId = (string)request["OrderId"],
                    Status = "Pending"
                };
                transfer.ISOQR = ComposeQR(request, transfer);
                Transfers.Add(transfer);
                return new JObject { ["Success"] = true, ["TxnId"] = transfer.TxnId, ["ISOQR"] = transfer.ISOQR };
            }
        }

        /// <summary>The EMV merchant-presented payload: id, two-digit length, value; the order's data in template 62;
        /// CRC-16/CCITT-FALSE in id 63.</summary>
        private static string ComposeQR(JObject request, MerchantTransfer transfer)
        {
            var additional = Tlv("01", (string)request["BillNumber"]) + Tlv("03", (string)request["StoreLabel"]) + Tlv("05", transfer.ReferenceNumber)
                + Tlv("06", (string)request["CustomerLabel"]) + Tlv("07", transfer.TID) + Tlv("08", (string)request["PurposeOfTransaction"]);
            string payload = Tlv("00", "01") + Tlv("01", "12") + Tlv("52", (string)request["MerchantCategoryCode"]) + Tlv("53", "818")
                + Tlv("54", transfer.Amount.ToString("0.00", CultureInfo.InvariantCulture)) + Tlv("58", (string)request["CountryCode"])
                + Tlv("59", (string)request["MerchantName"]) + Tlv("60", (string)request["MerchantCity"]) + Tlv("62", additional) + "6304";
            return payload + Crc16(payload).ToString("X4");
        }

        private static string Tlv(string id, string value)
        {
            return string.IsNullOrEmpty(value) ? "" : id + value.Length.ToString("00") + value;
        }

        private static ushort Crc16(string text)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}

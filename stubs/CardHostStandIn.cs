// Stand-in for the card hosts (issuer/acquirer side of ISO-8583): holds card accounts (PAN, expiry, balance) from the
// data file's CardHostAccount table, and the operations of its host format that the CardHostOperation table holds, and
// answers the switch's card requests (CardHostReq as JSON) by message type and processing code: approves a purchase the
// card covers and debits it, declines an unknown card (14), an expired card (54) or insufficient funds (51), credits a
// refund (to the card of the purchase its reference names when the card number comes masked), undoes a reversal or a
// void (220000 voids a refund or an authorisation), holds a pre-authorisation until its completion or capture
// (0200/200300), and answers a settlement with the totals of the terminal's batch. A GET answers the accounts and the
// operations it approved, for a run to read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class CardHostStandIn : HttpStandIn
    {
        public class Account
        {
            public string PAN { get; set; }
            public string Expiry { get; set; }
            public long Balance { get; set; }
            public long Held { get; set; }
        }

        /// <summary>One approved operation: what it moved on which card, so that a reversal or a void can take it back.</summary>
        public class Operation
        {
            public string Kind { get; set; }
            public string PAN { get; set; }
            public string Terminal { get; set; }
            public string Stan { get; set; }
            public string RRN { get; set; }
            public long Amount { get; set; }
            public bool Undone { get; set; }
            public bool Settled { get; set; }
        }

        private long nextRrn = 100000000000;
        private readonly Random random = new Random();

        public Dictionary<string, Account> Accounts { get; } = new Dictionary<string, Account>();

        public List<Operation> Operations { get; } = new List<Operation>();

        public override string UrlFrom(JObject data)
        {
            if (data["CardHostAccount"] is JArray accounts)
            {
                foreach (var account in accounts.ToObject<List<Account>>())
                {
                    Accounts[account.PAN] = account;
                }
            }
            Operations.Clear();
            foreach (var held in (data["CardHostOperation"] as JArray ?? new JArray()).Where(o => (string)o["MessageFormat"] == MessageFormat).Select(o => o.ToObject<Operation>()))
            {
                Operations.Add(held);
                Accounts[held.PAN].Held += held.Kind == "PreAuth" ? held.Amount : 0;
            }
            return (data["Host"] as JArray)?.Where(h => (string)h["MessageFormat"] == MessageFormat).Select(h => (string)h["URL"]).FirstOrDefault(u => !string.IsNullOrEmpty(u));
        }

        /// <summary>The format of the host rows whose URL this stand-in serves.</summary>
        protected virtual string MessageFormat => "ISO";

        protected override (int Status, string Body) Handle(Call call)
        {
            if (call.Method == "GET")
            {
                lock (Accounts)
                {
                    return (200, new JObject { ["Accounts"] = JArray.FromObject(Accounts.Values), ["Operations"] = JArray.FromObject(Operations) }.ToString());
                }
            }
            var request = RequestOf(JObject.Parse(call.Body));
            string mti = (string)request["MessageTypeID"];
            string pc = (string)request["ProcessingCode"] ?? "000000";
            var answer = new JObject
            {
                ["MessageTypeID"] = mti == null ? null : (int.Parse(mti) + 10).ToString("D4"),
                ["SystemTraceNr"] = request["SystemTraceNr"],
                ["AmountTrxn"] = request["AmountTrxn"]
            };
            lock (Accounts)
            {
                string code = Process(mti, pc, request, answer);
                answer["ActionCode"] = code;
                answer["Message"] = Describe(code);
            }
            return (200, answer.ToString());
        }

        /// <summary>The card request in the body the switch posted (a host's message comes wrapped in its Request).</summary>
        protected virtual JObject RequestOf(JObject body)
        {
            return (JObject)body["Request"];
        }

        protected string Process(string mti, string pc, JObject request, JObject answer)
        {
            string terminal = (string)request["CardAcceptorTerminalID"];
            string stan = (string)request["SystemTraceNr"];
            long.TryParse((string)request["AmountTrxn"], NumberStyles.Number, CultureInfo.InvariantCulture, out long amount);
            switch (mti)
            {
                case "0800":
                    // Every 0800 gets 00 here whatever its network management code (field 70). An
                    // ISO-8583 host reads that code to tell sign-on, sign-off, echo test and key
                    // exchange apart.
                    return "00";
                case "0500":
                    return Settle(terminal, request, answer);
                case "0400":
                    var reversed = Operations.LastOrDefault(o => o.Terminal == terminal && o.Stan == stan && !o.Undone && !o.Settled);
                    if (reversed == null)
                    {
                        return "25";
                    }
                    Undo(reversed);
                    return Approve(answer, terminal, stan, "Reversal", reversed.PAN, reversed.Amount, false);
                case "0220":
                case "0200" when pc == "200300":
                    var hold = Find(terminal, request, "PreAuth");
                    if (hold == null)
                    {
                        return "25";
                    }
                    var holder = Accounts[hold.PAN];
                    amount = amount > 0 ? Math.Min(amount, hold.Amount) : hold.Amount;
                    holder.Held -= hold.Amount;
                    holder.Balance -= amount;
                    hold.Undone = true;
                    return Approve(answer, terminal, stan, "Completion", hold.PAN, amount, true);
            }
            if (pc == "020000" || pc == "220000")
            {
                var original = Find(terminal, request, pc == "020000" ? null : "Refund") ?? (pc == "220000" ? Find(terminal, request, "PreAuth") : null);
                if (original == null)
                {
                    return "25";
                }
                Undo(original);
                return Approve(answer, terminal, stan, "Void", original.PAN, original.Amount, false);
            }
            string pan = CardNumber(request);
            if (pc == "200000" && (pan == null || pan.Contains("X")))
            {
                pan = Find(terminal, request, "Purchase")?.PAN ?? pan;
            }
            if (pan == null || !Accounts.TryGetValue(pan, out Account account))
            {
                return "14";
            }
            if (Expired(account.Expiry))
            {
                return "54";
            }
            if (pc == "200000")
            {
                account.Balance += amount;
                return Approve(answer, terminal, stan, "Refund", pan, amount, true);
            }
            if (account.Balance - account.Held < amount)
            {
                return "51";
            }
            if (mti == "0100")
            {
                account.Held += amount;
                return Approve(answer, terminal, stan, "PreAuth", pan, amount, true);
            }
            account.Balance -= amount;
            return Approve(answer, terminal, stan, "Purchase", pan, amount, true);
        }

        /// <summary>The approved, unsettled sales and refunds of the terminal; with the switch's totals (field 63) they
        /// must agree (else 95, reconcile error); the batch is then settled.</summary>
        private string Settle(string terminal, JObject request, JObject answer)
        {
            var open = Operations.Where(o => o.Terminal == terminal && !o.Undone && !o.Settled && o.Kind != "Reversal" && o.Kind != "Void").ToList();
            var sales = open.Where(o => o.Kind == "Purchase" || o.Kind == "Completion").ToList();
            var refunds = open.Where(o => o.Kind == "Refund").ToList();
            string totals = sales.Count.ToString("D3") + sales.Sum(o => o.Amount).ToString("D12") + refunds.Count.ToString("D3") + refunds.Sum(o => o.Amount).ToString("D12");
            answer["B63"] = totals;
            string asked = (string)request["B63"];
            if (!string.IsNullOrEmpty(asked) && asked != totals)
            {
                return "95";
            }
            foreach (var operation in sales.Concat(refunds))
            {
                operation.Settled = true;
            }
            answer["RetrievalRefNr"] = (nextRrn++).ToString();
            return "00";
        }

        private Operation Find(string terminal, JObject request, string kind)
        {
            string rrn = (string)request["TransactionNo"] ?? (string)request["RetrievalRefNr"];
            string stan = (string)request["OrgTrxnStan"] ?? (string)request["SystemTraceNr"];
            var candidates = Operations.Where(o => o.Terminal == terminal && !o.Undone && !o.Settled && (kind == null || o.Kind == kind) && o.Kind != "Reversal" && o.Kind != "Void");
            return candidates.LastOrDefault(o => !string.IsNullOrEmpty(rrn) && o.RRN == rrn) ?? candidates.LastOrDefault(o => o.Stan == stan);
        }

        private void Undo(Operation operation)
        {
            var account = Accounts[operation.PAN];
            switch (operation.Kind)
            {
                case "Purchase":
                case "Completion":
                    account.Balance += operation.Amount;
                    break;
                case "Refund":
                    account.Balance -= operation.Amount;
                    break;
                case "PreAuth":
                    account.Held -= operation.Amount;
                    break;
            }
            operation.Undone = true;
        }

        private string Approve(JObject answer, string terminal, string stan, string kind, string pan, long amount, bool keep)
        {
            string rrn = (nextRrn++).ToString();
            answer["RetrievalRefNr"] = rrn;
            answer["TransactionNo"] = rrn;
            answer["ApprovalCode"] = random.Next(100000, 1000000).ToString();
            answer["AmountTrxn"] = amount.ToString();
            Operations.Add(new Operation { Kind = kind, PAN = pan, Terminal = terminal, Stan = stan, RRN = rrn, Amount = amount, Undone = !keep });
            return "00";
        }

        private static string CardNumber(JObject request)
        {
            string pan = (string)request["PAN"];
            if (string.IsNullOrEmpty(pan) && request["Track2Data"] != null)
            {
                pan = ((string)request["Track2Data"]).Split('=')[0].TrimStart(';');
            }
            return string.IsNullOrEmpty(pan) ? null : pan;
        }

        /// <summary>An expiry (YYMM) before the current month.</summary>
        private static bool Expired(string expiry)
        {
            if (expiry == null || expiry.Length != 4 || !int.TryParse(expiry.Substring(0, 2), out int year) || !int.TryParse(expiry.Substring(2), out int month) || month < 1 || month > 12)
            {
                return true;
            }
            return new DateTime(2000 + year, month, 1).AddMonths(1) <= DateTime.Today;
        }

        private static string Describe(string code)
        {
            switch (code)
            {
                case "00": return "Approved";
                case "14": return "Invalid card number";
                case "25": return "Unable to locate original transaction";
                case "51": return "Insufficient funds";
                case "54": return "Expired card";
                case "95": return "Reconcile error";
                default: return "Declined";
            }
        }
    }
}

// Stand-in for InvoiceCloud, the orders service (configuration parameter InvoiceCloudServiceUrl): holds the orders of the
// data file's InvoiceCloudOrder table with their status and payer, answers an order's details by its id or key, of the
// merchant asking when it is named (OrderDetailsInq, OrderDetailsInqExternal), and confirms an order's payment
// (ConfirmPaymentOrder), which completes it.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class InvoiceCloudStandIn : HttpStandIn
    {
        public class Order
        {
            public long OrderId { get; set; }
            public string OrderKey { get; set; }
            public long MerchantId { get; set; }
            /// <summary>1 created, 2 confirmed, 3 completed (paid), 5 canceled.</summary>
            public int OrderStatus { get; set; }
            public int MaxNumberOfPayment { get; set; } = 1;
            public string PayerName { get; set; }
            public string PaymentRefNumber { get; set; }
        }

        public List<Order> Orders { get; } = new List<Order>();

        public override string UrlFrom(JObject data)
        {
            if (data["InvoiceCloudOrder"] is JArray orders)
            {
                Orders.AddRange(orders.ToObject<List<Order>>());
            }
            return Parameter(data, "InvoiceCloudServiceUrl");
        }

        protected override (int Status, string Body) Handle(Call call)
        {
            var request = JObject.Parse(call.Body);
            string action = call.Path.Substring(call.Path.LastIndexOf('/') + 1);
            lock (Orders)
            {
                var order = Orders.FirstOrDefault(o => ((long?)request["MerchantId"] ?? 0) is long merchant && (merchant == 0 || merchant == o.MerchantId)
                    && ((string)request["POID"] != null ? o.OrderKey == (string)request["POID"]
                    : action == "ConfirmPaymentOrder" ? o.OrderKey == (string)request["OrderId"] : o.OrderId == (long)request["OrderId"]));
                if (order == null || (action != "OrderDetailsInq" && action != "OrderDetailsInqExternal" && action != "ConfirmPaymentOrder"))
                {
                    return (order == null ? 200 : 404, new JObject { ["Success"] = false, ["Message"] = order == null ? "Order not found." : "Unknown action." }.ToString());
                }
                if (action == "ConfirmPaymentOrder")
                {
                    order.OrderStatus = 3;
                    order.PaymentRefNumber = (string)request["PaymentRefNumber"];
                }
                var answer = JObject.FromObject(order);
                answer["Success"] = true;
                answer["IsPaid"] = order.OrderStatus == 3;
                return (200, answer.ToString());
            }
        }
    }
}

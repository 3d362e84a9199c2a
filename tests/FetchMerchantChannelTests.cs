/*
 * Posts FetchMerchantChannel for merchant 1000002, which sits under an aggregator, and for an
 * unknown id. The first reply combines the merchant's own flags with its aggregator's, taking the
 * notify URL and MiGS account from the aggregator. The second reply still has status 200, with
 * flags false and names null.
 */
using Xunit;

namespace Backend.Tests
{
    public class FetchMerchantChannelTests
    {
        [Fact]
        public void MerchantUnderAggregatorGetsBankAndJoinedFlags()
        {
            Api.Start();
            var (status, res) = Api.Post("FetchMerchantChannel", new { MerchantId = 1000002 });

            Assert.Equal(200, status);
            Assert.True((bool)res["IsBankActive"]);
            Assert.True((bool)res["IsTahweel"]);          // both merchant and aggregator have Tahweel
            Assert.False((bool)res["IsNPG"]);             // the aggregator has NPG, the merchant doesn't
            Assert.Equal(1, (int)res["MerchantRefIdForSupportServices"]);
            Assert.Equal("http://127.0.0.1:8090/notify/aggregator", (string)res["AggNotifyURL"]);
            Assert.Equal(21, (int)res["MiGSAccountId"][0]); // the aggregator's MiGS account
            Assert.True((bool)res["IsAllowCard"]);
        }

        [Fact]
        public void UnknownMerchantGetsAnEmptyResponse()
        {
            Api.Start();
            // An unknown id is not treated as an error: the reply has status 200 and empty fields.
            var (status, res) = Api.Post("FetchMerchantChannel", new { MerchantId = 999 });

            Assert.Equal(200, status);
            Assert.False((bool)res["IsBankActive"]);
            Assert.Null((string)res["MerchantName"]);
        }
    }
}

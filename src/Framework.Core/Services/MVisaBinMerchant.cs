/*
 * Finds or issues an mVisa account number for a bank, merchant or terminal. Execute first tries to
 * return an account already linked to the merchant, to the merchant and terminal pair, or to the
 * terminal. Only then does it allocate: it reuses a temporary account for the bank when one
 * exists, or else takes the last range and sequence stored for the bank or the aggregator range
 * and advances them. The new number is built from the bank's BIN, a two-digit range, a five-digit
 * sequence and a Luhn check digit. Account numbers are stored RC4-encrypted and returned
 * decrypted, with a merchant account id derived from them, and all of Execute runs under one
 * static lock.
 */
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.MerchantMessages;
using PBL.DBHelper;
using PBL.Security;
using System;

namespace Framework.Core
{
    /// <summary>
    /// Non-generic form that binds the operation to the concrete request and response message
    /// types.
    /// </summary>
    public class MVisaBinMerchant : MVisaBinMerchant<MVisaBinMerchantReq, MVisaBinMerchantRes>
    {
    }
    /// <summary>
    /// The type parameters let derived request and response messages reuse the same lookup and
    /// allocation logic; both need parameterless constructors.
    /// </summary>
    public class MVisaBinMerchant<T, R> : TransformOperationBase<T, R> where T : MVisaBinMerchantReq, new()
                        where R : MVisaBinMerchantRes, new()
    {
        #region Framework.Core.TransformOperationBase


        /// <summary>
        /// Rejects a null request or a BankId below 1, since every allocation path below keys its
        /// BIN lookup and its account queries on the bank.
        /// </summary>
        protected override void ValidateRequest(T requestParameter)
        {
            if (requestParameter == null
                || requestParameter.BankId < 1)
            {
                throw new PBLSystemException(Common.Constants.MwServerConstants.InvalidRequest);
            }
        }
        /// <summary>
        /// Static, so one lock is shared by every instance in the process. Execute reads the last
        /// stored range and sequence and then saves the next one, and the lock keeps two calls in
        /// this process from reading the same last value and building the same number.
        /// </summary>
        static object _look = new Object();
        protected override void Execute(T requestParameter, R responseParameter)
        {
            lock (_look)
            {
                // merchant stays null unless MerchantRefId is positive, which also disables the
                // terminal reuse path below, because that path needs a merchant.
                Merchant merchant = null;
                Merchant aggregatorMerchant = null;
                if (requestParameter.MerchantRefId != null && requestParameter.MerchantRefId > 0)
                {
                    merchant = MerchantDBHelper.GetMerchant(requestParameter.MerchantRefId.Value);
                    // A merchant-level request whose merchant already points at an mVisa account
                    // gets that account back instead of a new one; a blank stored AccountId falls
                    // through to the next lookup.
                    if (merchant != null
                        && merchant.mVisaAccountId != null
                        && requestParameter.IsMerchant)
                    {
                        var mVisa = mVisaAccountDBHelper.GetmVisaAccount(merchant.mVisaAccountId.Value);
                        if (mVisa != null
                            && !string.IsNullOrWhiteSpace(mVisa.AccountId))
                        {
                            responseParameter.NewId = mVisa.Id;
                            responseParameter.NewmVisaAccountId = RC4DataEncryption.DecryptData(mVisa.AccountId);
                            // The stored value is decrypted first because GetMerchantAccountId
                            // works on the plain account number.
                            responseParameter.NewMerchantAccountId = GetMerchantAccountId(responseParameter.NewmVisaAccountId);
                            return;
                        }
                    }
                    // Second reuse attempt for merchants: an account saved earlier for this
                    // merchant and terminal pair.
                    if (requestParameter.IsMerchant && requestParameter.TerminalNodeId != null && merchant != null)
                    {
                        var mVisa = mVisaAccountDBHelper.GetmVisaAccountByMerchantRefIdAndTerminalNodeId(merchant.MerchantRefId, requestParameter.TerminalNodeId.Value);
                        if (mVisa != null
                            && !string.IsNullOrWhiteSpace(mVisa.AccountId))
                        {
                            responseParameter.NewId = mVisa.Id;
                            responseParameter.NewmVisaAccountId = RC4DataEncryption.DecryptData(mVisa.AccountId);
                            responseParameter.NewMerchantAccountId = GetMerchantAccountId(responseParameter.NewmVisaAccountId);
                            return;
                        }
                    }
                }
                // Terminal requests (IsMerchant false) reuse an account only when both the
                // terminal and the merchant are found. The first choice is the account the
                // terminal points at, if a terminal-merchant link exists; the second is one saved
                // for the merchant and terminal pair.
                if (requestParameter.TerminalNodeId != null && !requestParameter.IsMerchant)
                {
                    var terminal = TerminalDBHelper.GetTerminal(requestParameter.TerminalNodeId.Value);
                    if (terminal != null && merchant != null)
                    {
                        if (terminal.mVisaAccountId != null)

                        {
                            var terminalMerchant = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(terminal.NodeId, merchant.MerchantRefId);
                            if (terminalMerchant != null)
                            {
                                var mVisa = mVisaAccountDBHelper.GetmVisaAccount(terminal.mVisaAccountId.Value);
                                if (mVisa != null
                                    && !string.IsNullOrWhiteSpace(mVisa.AccountId))
                                {
                                    responseParameter.NewId = mVisa.Id;
                                    responseParameter.NewmVisaAccountId = RC4DataEncryption.DecryptData(mVisa.AccountId);
                                    responseParameter.NewMerchantAccountId = GetMerchantAccountId(responseParameter.NewmVisaAccountId);
                                    return;
                                }
                            }
                        }

                        // Reached when the terminal has no account, the terminal-merchant link is
                        // missing, or the linked account has no AccountId.
                        var tmVisa = mVisaAccountDBHelper.GetmVisaAccountByMerchantRefIdAndTerminalNodeId(merchant.MerchantRefId, terminal.NodeId);
                        if (tmVisa != null
                            && !string.IsNullOrWhiteSpace(tmVisa.AccountId))
                        {
                            responseParameter.NewId = tmVisa.Id;
                            responseParameter.NewmVisaAccountId = RC4DataEncryption.DecryptData(tmVisa.AccountId);
                            responseParameter.NewMerchantAccountId = GetMerchantAccountId(responseParameter.NewmVisaAccountId);
                            return;
                        }
                    }
                }

                // Allocation needs the bank's BIN; without a configured BIN nothing is created and
                // the response fields stay unset.
                string mVisaBank = GetMVisaBank(requestParameter.BankId);
                int nextRangeNo = 0;
                int nextSequenceNo = 0;
                if (!string.IsNullOrWhiteSpace(mVisaBank))
                {
                    bool tryNext = true;
                    long result = 0;
                    // Repeats only while a save returns a negative result and a sequence was
                    // chosen; a number already in the store throws instead of looping.
                    do
                    {
                        // Decides whether the number comes from an aggregator range. An explicit
                        // aggregator, the merchant's own aggregator, or a BIN-range flag on the
                        // request or merchant turns tryNext off. It is turned back on when the
                        // named aggregator can't be loaded or lacks the BIN-range flag, so the
                        // ordinary bank sequence is used.
                        if (requestParameter.IsSetmVisaBinRange || requestParameter.AggregatorMerchantRefId != null
                            || (merchant != null && merchant.AggregatorId != null) || (merchant != null && merchant.IsSetmVisaBinRange))
                        {
                            tryNext = false;
                            if (requestParameter.AggregatorMerchantRefId != null)
                            {
                                var aMerchant = MerchantDBHelper.GetMerchant(requestParameter.AggregatorMerchantRefId.Value);
                                if (aMerchant != null && aMerchant.IsSetmVisaBinRange)
                                {
                                    aggregatorMerchant = aMerchant;
                                }
                                else
                                {
                                    tryNext = true;
                                }
                            }
                            else if (merchant != null && merchant.AggregatorId != null)
                            {
                                aggregatorMerchant = MerchantDBHelper.GetMerchant(merchant.AggregatorId.Value);
                                if (aggregatorMerchant == null || !aggregatorMerchant.IsSetmVisaBinRange)
                                {
                                    tryNext = true;
                                }
                            }
                            else if (merchant != null && merchant.IsSetmVisaBinRange)
                            {
                                aggregatorMerchant = merchant;
                            }
                        }
                        // Ordinary bank sequence, ranges 0 to 49 with sequences 1 to 99999. With
                        // no account yet for the bank, range and sequence start at 0, so the first
                        // number gets range 00 and sequence 00001. After sequence 99999 in range 7
                        // the next is range 08, sequence 00001. After 99999 in range 49 or higher
                        // the method returns with nothing allocated.
                        if (tryNext)
                        {
                            // A temporary account for the bank is handed out as it is, with its
                            // stored merchant account id decrypted rather than recomputed, and no
                            // new number is made.
                            var tmVisa = mVisaAccountDBHelper.GetTempByBank(requestParameter.BankId);
                            if (tmVisa != null)
                            {
                                responseParameter.NewId = tmVisa.Id;
                                responseParameter.NewmVisaAccountId = RC4DataEncryption.DecryptData(tmVisa.AccountId);
                                responseParameter.NewMerchantAccountId = RC4DataEncryption.DecryptData(tmVisa.MerchantAccountId);
                                return;
                            }

                            var mVisa = mVisaAccountDBHelper.GetLastmVisaAccountByBank(requestParameter.BankId);

                            if (mVisa != null)
                            {
                                nextRangeNo = mVisa.mVisaRange;
                                nextSequenceNo = mVisa.mVisaSequence;
                            }

                            if (nextSequenceNo == 99999)
                            {
                                if (nextRangeNo >= 49)
                                    return;
                                nextRangeNo++;
                                nextSequenceNo = 0;
                            }
                            nextSequenceNo++;
                        }
                        else if (((requestParameter.IsSetmVisaBinRange || requestParameter.AggregatorMerchantRefId != null)
                              && requestParameter.AggregatorMerchantRefId == null))
                        {
                            var tmVisa = mVisaAccountDBHelper.GetTempByBank(requestParameter.BankId, true);
                            if (tmVisa != null)
                            {
                                responseParameter.NewId = tmVisa.Id;
                                responseParameter.NewmVisaAccountId = RC4DataEncryption.DecryptData(tmVisa.AccountId);
                                responseParameter.NewMerchantAccountId = RC4DataEncryption.DecryptData(tmVisa.MerchantAccountId);
                                return;
                            }
                            var mVisa = mVisaAccountDBHelper.GetLastmVisaAccountAggregatorByBank(requestParameter.BankId);
                            if (mVisa != null)
                            {
                                nextRangeNo = mVisa.mVisaRange;
                            }
                            if (nextRangeNo == 0)
                            {
                                nextRangeNo = 49;
                            }
                            else if (nextRangeNo == 99)
                                return;
                            nextRangeNo++;
                            nextSequenceNo++;
                        }
                        else if (aggregatorMerchant != null &&
                                    aggregatorMerchant.mVisaAccountId != null)
                        {
                            var mVisa = mVisaAccountDBHelper.GetmVisaAccount(aggregatorMerchant.mVisaAccountId.Value);
                            if (mVisa != null)
                            {
                                nextRangeNo = mVisa.mVisaRange;

                                var tmVisa = mVisaAccountDBHelper.GetTempByBank(requestParameter.BankId, false, nextRangeNo);
                                if (tmVisa != null)
                                {
                                    responseParameter.NewId = tmVisa.Id;
                                    responseParameter.NewmVisaAccountId = RC4DataEncryption.DecryptData(tmVisa.AccountId);
                                    responseParameter.NewMerchantAccountId = RC4DataEncryption.DecryptData(tmVisa.MerchantAccountId);
                                    return;
                                }

                                var mVisa2 = mVisaAccountDBHelper.GetLastmVisaAccountAggregatorByBankAndmVisaRange(requestParameter.BankId, nextRangeNo);

                                if (mVisa2 != null)
                                {
                                    nextSequenceNo = mVisa2.mVisaSequence;
                                    if (nextSequenceNo == 99999)
                                    {
                                        return;
                                    }
                                    nextSequenceNo++;
                                }
                            }
                        }
                        // Only a positive sequence produces a number: BIN, then the range as two
                        // digits, then the sequence as five digits, then the Luhn digit. For range
                        // 3 and sequence 42 the middle part is 0300042.
                        if (!string.IsNullOrWhiteSpace(mVisaBank)
                            && nextSequenceNo > 0)
                        {
                            string mVisaNumberWithoutCheckDigit = string.Format("{0}{1}{2}", mVisaBank, nextRangeNo.ToString("D2"), nextSequenceNo.ToString("D5"));
                            string checkDigit = GetLuhnCheckDigit(mVisaNumberWithoutCheckDigit);
                            string mVisaNumber = mVisaNumberWithoutCheckDigit + checkDigit;
                            // Derived from the full number, check digit included.
                            string merchantAccountId = GetMerchantAccountId(mVisaNumber);
                            string encrptMVisaNumber = RC4DataEncryption.EncryptData(mVisaNumber);
                            // Existence is checked on the encrypted form, the same form stored in
                            // AccountId; an existing number raises a business exception instead of
                            // being saved twice.
                            if (!mVisaAccountDBHelper.IsFoundmVisaAccount(encrptMVisaNumber))
                            {
                                result = mVisaAccountDBHelper.SavemVisaAccount(new mVisaAccount()
                                {
                                    BankId = requestParameter.BankId,
                                    IsMerchant = requestParameter.IsMerchant,
                                    mVisaRange = nextRangeNo,
                                    mVisaSequence = nextSequenceNo,
                                    MerchantAccountId = RC4DataEncryption.EncryptData(merchantAccountId),
                                    AccountId = encrptMVisaNumber,
                                    MerchantRefId = requestParameter.MerchantRefId,
                                    TerminalNodeId = requestParameter.TerminalNodeId,
                                    IsTemp = false
                                });
                            }
                            else
                            {
                                throw new PBLBusinessException("Invalid mVisa Account");
                            }
                            // result is whatever SavemVisaAccount returned; a negative value makes
                            // the loop run again.
                            responseParameter.NewId = result;
                            responseParameter.NewmVisaAccountId = mVisaNumber;
                            responseParameter.NewMerchantAccountId = merchantAccountId;
                        }
                    }
                    while (result < 0
                           && !string.IsNullOrWhiteSpace(mVisaBank)
                           && nextSequenceNo > 0);
                }
            }
        }


        /// <summary>
        /// Keeps the first eight characters and rewrites the rest as an integer, dropping leading
        /// zeros: 12345678 followed by 0012345 gives 1234567812345. Returns null for input of eight
        /// or fewer characters, or when the rest isn't a number that fits Int64.
        /// </summary>
        private string GetMerchantAccountId(string accountId)
        {
            if (!string.IsNullOrWhiteSpace(accountId)
                && accountId.Length > 8)
            {
                string fNumber = accountId.Substring(0, 8);
                string lNumber = accountId.Substring(8);
                Int64 ilNumber = 0;
                if (Int64.TryParse(lNumber, out ilNumber))
                {
                    return fNumber + ilNumber.ToString("0");
                }
            }
            return null;
        }

        /// <summary>
        /// Encrypts before the lookup, because stored accounts hold encrypted AccountId values.
        /// </summary>
        private static bool IsFoundMVisaAccountId(string accountId)
        {
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                string encr = RC4DataEncryption.EncryptData(accountId);
                return mVisaAccountDBHelper.IsFoundmVisaAccount(encr);
            }
            return false;
        }
        /// <summary>
        /// Reads the BIN from the cached bank configuration; returns null when the configuration or
        /// its BIN is missing or blank.
        /// </summary>
        private static string GetMVisaBank(long bankId)
        {
            var bankConfiguration = Manager.CacheManager.Instance.GetBankConfiguration(bankId);
            if (bankConfiguration != null
                && !string.IsNullOrWhiteSpace(bankConfiguration.mVisaBin))
            {
                return bankConfiguration.mVisaBin;
            }
            return null;
        }
        /// <summary>
        /// Luhn check digit for a number that doesn't yet carry one. From the rightmost digit,
        /// every second digit is doubled (minus 9 when above 9), the digits are summed, and the
        /// result is what brings the sum to a multiple of ten: for 7992739871 the sum is 67, so the
        /// digit is 3. A 16-character input is taken to hold a check digit already, which is
        /// removed first. Blank input returns null.
        /// </summary>
        private static string GetLuhnCheckDigit(string number)
        {

            if (!string.IsNullOrWhiteSpace(number))
            {
                if (number.Length == 16)
                {
                    number = number.Remove(number.Length - 1);
                }

                int sum = 0;
                // Starts true because, without the check digit, the rightmost digit is the one
                // doubled.
                bool alternate = true;
                char[] digits = number.ToCharArray();

                for (int i = digits.Length - 1; i >= 0; i--)
                {
                    int n = (int)(digits[i] - '0');

                    if (alternate)
                    {
                        n *= 2;
                        if (n > 9)
                            n = n - 9;
                    }

                    sum += n;
                    alternate = !alternate;
                }

                // A sum already divisible by ten gives 0 rather than 10, so the result stays one
                // digit.
                if (sum % 10 == 0)
                {
                    return "0";
                }

                return (10 - (sum % 10)).ToString();
            }
            return null;
        }
        #endregion
    }
}

/*
 * Builds the EMV merchant-presented QR text from a QRData and reads one back. ComposeQRISO appends
 * each non-empty field in a fixed order as id, two-digit length and value, nests the additional
 * data template the same way, and can close with the CRC object. ComposeQrData splits the text
 * into top-level objects by id, checks the CRC when id 63 is present, and splits the additional
 * data value again as its own list. Both directions share the Append, Split and Crc16 helpers, so
 * a change to the id-length-value layout must be made in both.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MeezaDigitalIntegrationAdapter.QRParser
{
    /// <summary>Composes and parses the EMV merchant-presented QR payload: data objects of a two-digit id,
    /// a two-digit length and the value, templates nested the same way, and the CRC-16/CCITT-FALSE of the
    /// whole payload in id 63.</summary>
    public static class Parser
    {
        /// <summary>
        /// Top-level ids of the payload.
        /// </summary>
        private const string PayloadFormatIndicator = "00", PointOfInitiationMethod = "01", VisaAccount = "02", MerchantCategoryCode = "52",
            TransactionCurrency = "53", TransactionAmount = "54", CountryCode = "58", MerchantName = "59", MerchantCity = "60",
            AdditionalData = "62", Crc = "63";
        /// <summary>
        /// Ids inside the additional data template (62). They reuse numbers such as "01" with
        /// another meaning, so they are only looked up in the nested split.
        /// </summary>
        private const string BillNumber = "01", StoreLabel = "03", ReferenceLabel = "05", CustomerLabel = "06", TerminalLabel = "07", PurposeOfTransaction = "08";

        /// <summary>
        /// When withCrc is false, id 63 is left out, and ComposeQrData then skips the CRC check for
        /// that text.
        /// </summary>
        public static string ComposeQRISO(QRData data, bool withCrc)
        {
            var payload = new StringBuilder();
            Append(payload, PayloadFormatIndicator, "01");
            // ComposeQrData treats only "11" as static, so "12" or a missing id 01 parses back as
            // dynamic.
            Append(payload, PointOfInitiationMethod, data.IsStatic ? "11" : "12");
            // A null account block or an empty PAN leaves out id 02, because Append skips empty
            // values.
            Append(payload, VisaAccount, data.MVisaAccountInformation?.PAN);
            Append(payload, MerchantCategoryCode, data.MerchantCategoryCode);
            Append(payload, TransactionCurrency, data.TransactionCurrency);
            Append(payload, TransactionAmount, data.TransactionAmount);
            Append(payload, CountryCode, data.CountryCode);
            Append(payload, MerchantName, data.MerchantName);
            Append(payload, MerchantCity, data.MerchantCity);
            if (data.AdditionalDataFieldTemplate != null)
            {
                // Only the template's Value is passed, so that Append writes the "62" header once.
                // An all-empty template gives null and is skipped.
                Append(payload, AdditionalData, ComposeAdditionalDataFieldTemplate(data.AdditionalDataFieldTemplate)?.Value);
            }
            if (withCrc)
            {
                // The CRC covers the CRC object's own id and length, so "6304" is appended first:
                // for a payload P the text becomes P + "6304" + the hex of Crc16(P + "6304").
                payload.Append(Crc + "04");
                // X4 gives four uppercase hex digits, zero-padded, which matches the declared
                // length 04.
                payload.Append(Crc16(payload.ToString()).ToString("X4"));
            }
            return payload.ToString();
        }

        /// <summary>The data of a payload; a payload whose CRC doesn't match is refused.</summary>
        public static QRData ComposeQrData(string iso)
        {
            // Split throws FormatException on a malformed list. A repeated id keeps its last
            // value.
            var items = Split(iso);
            // The CRC is recomputed over everything but the last four characters and compared
            // after upper-casing the received value, so lowercase hex is accepted. It matches only
            // when id 63 is the final object. Text without id 63 is not checked.
            if (items.TryGetValue(Crc, out string crc) && Crc16(iso.Substring(0, iso.Length - 4)).ToString("X4") != crc.ToUpperInvariant())
            {
                throw new FormatException("The QR payload's CRC does not match.");
            }
            // Fields that are absent stay null through Get.
            var data = new QRData(Get(items, PointOfInitiationMethod) == "11")
            {
                MerchantCategoryCode = Get(items, MerchantCategoryCode),
                TransactionCurrency = Get(items, TransactionCurrency),
                TransactionAmount = Get(items, TransactionAmount),
                CountryCode = Get(items, CountryCode),
                MerchantName = Get(items, MerchantName),
                MerchantCity = Get(items, MerchantCity)
            };
            if (items.TryGetValue(VisaAccount, out string pan))
            {
                data.MVisaAccountInformation = new MVisaAccountInformation { PAN = pan };
            }
            if (items.TryGetValue(AdditionalData, out string additional))
            {
                // The template value is itself an id-length-value list, so a malformed one throws
                // FormatException here.
                var fields = Split(additional);
                data.AdditionalDataFieldTemplate = new AdditionalDataFieldTemplate
                {
                    BillNumber = Get(fields, BillNumber),
                    StoreLabel = Get(fields, StoreLabel),
                    ReferenceLabel = Get(fields, ReferenceLabel),
                    CustomerLabel = Get(fields, CustomerLabel),
                    TerminalLabel = Get(fields, TerminalLabel),
                    PurposeOfTransaction = Get(fields, PurposeOfTransaction)
                };
            }
            return data;
        }

        /// <summary>The additional data field template as one data object (id 62); null when it holds nothing.</summary>
        public static ILVItem ComposeAdditionalDataFieldTemplate(AdditionalDataFieldTemplate template)
        {
            var value = new StringBuilder();
            Append(value, BillNumber, template.BillNumber);
            Append(value, StoreLabel, template.StoreLabel);
            Append(value, ReferenceLabel, template.ReferenceLabel);
            Append(value, CustomerLabel, template.CustomerLabel);
            Append(value, TerminalLabel, template.TerminalLabel);
            Append(value, PurposeOfTransaction, template.PurposeOfTransaction);
            // Null when every field is null or empty, so no empty "6200" object is ever written.
            return value.Length == 0 ? null : new ILVItem(AdditionalData, value.ToString());
        }

        /// <summary>
        /// Skips null and empty values, so an absent field leaves no data object at all.
        /// </summary>
        private static void Append(StringBuilder payload, string id, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                payload.Append(new ILVItem(id, value));
            }
        }

        /// <summary>
        /// Reads two characters of id, two of decimal length, then that many characters of value.
        /// For example, "000201" gives id "00", length 2, value "01", and then i moves to 6. An
        /// empty string returns an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> Split(string payload)
        {
            var items = new Dictionary<string, string>();
            for (int i = 0; i < payload.Length;)
            {
                // Throws when the header is cut short, the length is not a number, or the value
                // runs past the end.
                if (i + 4 > payload.Length || !int.TryParse(payload.Substring(i + 2, 2), out int length) || i + 4 + length > payload.Length)
                {
                    throw new FormatException("The QR payload is not a list of id, length and value.");
                }
                items[payload.Substring(i, 2)] = payload.Substring(i + 4, length);
                i += 4 + length;
            }
            return items;
        }

        private static string Get(Dictionary<string, string> items, string id)
        {
            // Null for an id that is not present.
            return items.TryGetValue(id, out string value) ? value : null;
        }

        /// <summary>CRC-16/CCITT-FALSE: polynomial 0x1021, initial value 0xFFFF.</summary>
        private static ushort Crc16(string text)
        {
            // Starts at 0xFFFF with no final XOR. The text is hashed as UTF-8 bytes, so a
            // non-ASCII character adds several bytes.
            ushort crc = 0xFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                // Each byte is XORed into the high byte and shifted out one bit at a time. When
                // the top bit was set, the shifted value is XORed with 0x1021, and the ushort cast
                // drops bits above 16.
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

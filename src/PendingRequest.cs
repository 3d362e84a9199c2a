/*
 * Holds one pending request's data as mutable auto-properties with no logic, so any validation or
 * ordering is left to calling code.
 */
using System;
using System.Web;

namespace Framework.Core
{
/// <summary>
/// A new instance starts with defaults: null for strings and nullable numbers, zero or false
/// otherwise, and DateTime.MinValue for RunTime.
/// </summary>
public class PendingRequest
{

public DateTime RunTime { get; set; }
public bool IsGetReturnCallURL { get; set; }
public int CallBackType { get; set; }
public string AuthReqId { get; set; }
public string MobileNumber { get; set; }
public string FBToken { get; set; }
public string CallBackURL { get; set; }
public int HostId { get; set; }
public long? TransactionId { get; set; }
public bool IsProcessing { get; set; }
public string MomoPaySubMerchantsDataStr { get; set; }
public int? MerchantRefId { get; set; }
/// <summary>
/// Virtual, so a derived class can override this property.
/// </summary>
public virtual long? TerminalNodeId { get; set; }
public int CallBackStatus { get; set; }
public bool IsMomo { get; set; }
public long? MasterTransactionId { get; set; }
public bool IsMaster { get; set; }
/// <summary>
/// Unlike the nullable amounts below, an unset value here reads as zero.
/// </summary>
public long TransactionAmount { get; set; }
public long? TransactionDeliveryAmount { get; set; }
public string BaseURL { get; set; }
public string MerchantReference { get; set; }
public string MomoPayApiUser { get; set; }
public string MomoPayApiPassword { get; set; }
public long? TransactionLogisticFees { get; set; }


}
}

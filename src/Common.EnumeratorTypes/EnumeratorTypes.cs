/*
 * Bank notification channels, numbered from 1; default 0 names none.
 */
namespace Common.EnumeratorTypes
{
    public enum BankNotificationMethod
    {
        Email = 1,
        SMS = 2,
        Both = 3,
        DeliveryMethod = 4,
    }
}

/*
 * Static getter, setter and source accessors for three string properties of a
 * FinancialHistoricalRecoveryRecord, all sharing one null-tolerant pattern: getters report success
 * in the tuple's flag, setters do nothing on a null item, and source methods hand back the item
 * itself.
 */
using CharitySync.Services;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    private sealed partial class BindingAccessors
    {
        /// <summary>
        /// A null item yields default, that is (null, false), so the false flag tells a missing
        /// item apart from a record whose TableName is itself null.
        /// </summary>
        private static (string, bool) GetTableName(FinancialHistoricalRecoveryRecord item)
            => item is null ? default : (item.TableName, true);

        private static void SetTableName(FinancialHistoricalRecoveryRecord item, string value)
        { if (item is not null) item.TableName = value; }

        /// <summary>
        /// Returns the record unchanged, null included.
        /// </summary>
        private static object GetTableNameSource(FinancialHistoricalRecoveryRecord item) => item;

        private static (string, bool) GetRecordId(FinancialHistoricalRecoveryRecord item)
            => item is null ? default : (item.RecordId, true);

        private static void SetRecordId(FinancialHistoricalRecoveryRecord item, string value)
        { if (item is not null) item.RecordId = value; }

        private static object GetRecordIdSource(FinancialHistoricalRecoveryRecord item) => item;

        private static (string, bool) GetDescription(FinancialHistoricalRecoveryRecord item)
            => item is null ? default : (item.Description, true);

        private static void SetDescription(FinancialHistoricalRecoveryRecord item, string value)
        { if (item is not null) item.Description = value; }

        private static object GetDescriptionSource(FinancialHistoricalRecoveryRecord item) => item;
    }
}

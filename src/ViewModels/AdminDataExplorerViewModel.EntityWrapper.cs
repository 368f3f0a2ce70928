/*
 * Part of the admin data explorer view model: it holds two fixed name sets, a formatter that turns
 * a CLR type into a short display name, and EntityWrapper, which uses reflection to wrap any
 * entity object with a guessed key and a text summary. EntityWrapper.From is the only way to build
 * a wrapper, since its property setters are private.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CharitySync.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CharitySync.ViewModels;

public partial class AdminDataExplorerViewModel : ObservableObject
{
    /// <summary>
    /// Table names, matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> ReceiptAndPaymentConflictTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "Income",
        "IncomeSplitFundAllocation",
        "ExpenseTransactions",
        "BudgetExpenses"
    };

    /// <summary>
    /// Entity class names. Built with nameof, so they follow class renames and are matched
    /// case-sensitively.
    /// </summary>
    private static readonly HashSet<string> ProtectedIdentityEntities = new(StringComparer.Ordinal)
    {
        nameof(MemberEntity),
        nameof(EmailAddressEntity),
        nameof(RoleEntity),
        nameof(RoleToMemberXrefEntity),
        nameof(OrganizationMembershipEntity),
        nameof(OrganizationMemberRoleEntity),
        nameof(SyncTableStateEntity),
        nameof(SyncOutboxMessageEntity),
        nameof(SyncConflictEntity),
        nameof(SyncServerBaselineEntity),
        nameof(OrganizationLicenseCommandEntity),
        nameof(CommerceSetupCommandEntity),
        nameof(PeopleIntakeCommandEntity),
        nameof(LocalCleanupJobEntity),
        nameof(SeedPackImportHistoryEntity),
        nameof(ChangeHistoryEntity)
    };

    internal static string GetFriendlyTypeName(Type clrType)
    {
        var isNullable = Nullable.GetUnderlyingType(clrType) != null;
        var baseType = Nullable.GetUnderlyingType(clrType) ?? clrType;

        // Only these CLR names become C# keywords. Any other type keeps its reflection Name, such
        // as "String" or "List`1".
        var typeName = baseType.Name switch
        {
            "Int32" => "int",
            "Int64" => "long",
            "Decimal" => "decimal",
            "Double" => "double",
            "Single" => "float",
            "Boolean" => "bool",
            "DateTime" => "DateTime",
            _ => baseType.Name
        };

        // A nullable int gives "Nullableint", with no space or brackets.
        return isNullable ? $"Nullable{typeName}" : typeName;
    }

    public class EntityWrapper
    {
        public object Instance { get; private set; } = null!;
        public object Key { get; private set; } = null!;
        /// <summary>
        /// Copied from the caller's isPersisted flag. It does not show whether a key property was
        /// found.
        /// </summary>
        public bool HasPrimaryKeyValue { get; private set; }
        public object? PrimaryKeyValue { get; private set; }
        public string Summary { get; private set; } = string.Empty;

        /// <summary>
        /// A null instance throws at GetType.
        /// </summary>
        public static EntityWrapper From(object instance, bool isPersisted = true)
        {
            var type = instance.GetType();
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // Every "Entity" in the name is removed, so MemberEntity gives "MemberId".
            var conventionalKeyName = type.Name.Replace("Entity", string.Empty, StringComparison.Ordinal) + "Id";
            // The fallback picks the first public property, in reflection order, whose name is in
            // KeyNames, then any first property. Reflection order is not guaranteed.
            var keyProp = props.FirstOrDefault(p => p.Name == conventionalKeyName)
                ?? props.FirstOrDefault(p => KeyNames.Contains(p.Name))
                ?? props.FirstOrDefault();
            var keyValue = keyProp?.GetValue(instance);

            // Build a compact human-readable summary from the first 3 string properties
            var stringProps = props
                .Where(p => p.PropertyType == typeof(string))
                .Take(3)
                .Select(p => p.GetValue(instance)?.ToString())
                .Where(v => !string.IsNullOrWhiteSpace(v));
            // The first three string properties are taken before blanks are dropped, so fewer than
            // three values may appear.
            var summary = string.Join(" | ", stringProps);
            if (string.IsNullOrWhiteSpace(summary))
                summary = instance.ToString() ?? string.Empty;

            // Key shows "(new)" for a null key, while PrimaryKeyValue stays null.
            return new EntityWrapper
            {
                Instance = instance,
                Key = keyValue ?? "(new)",
                Summary = summary,
                HasPrimaryKeyValue = isPersisted,
                PrimaryKeyValue = keyValue
            };
        }

        /// <summary>
        /// Matched with exact, case-sensitive names.
        /// </summary>
        private static readonly string[] KeyNames = ["Id","MemberId", "EmailAddressId", "PhoneNumberId", "RoleId", "DesignationId", "FinancialRecordId", "UserKeyId", "BudgetExpenseId", "BudgetItemId", "BudgetCategoryId", "GroupId", "MeetingId"];
    }
}

/*
 * Groups lookup lists, households and one financial-defaults entity for an organization into a
 * single value that is passed around as a unit.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record OrganizationReferenceData(
    List<FundEntity> Funds,
    List<IncomeTypeEntity> IncomeTypes,
    List<PaymentMethodEntity> PaymentMethods,
    List<DonorTypeEntity> DonorTypes,
    List<BudgetCategoryEntity> BudgetCategories,
    List<MaintenanceTypeEntity> MaintenanceTypes,
    List<MaintenanceAreaEntity> MaintenanceAreas,
    List<TypeOfPhoneLineEntity> PhoneTypes,
    List<PhoneCarrierEntity> PhoneCarriers,
    List<HouseholdEntity> Households,
    OrganizationFinancialDefaultsEntity FinancialDefaults);

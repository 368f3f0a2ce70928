/*
 * Builds the row template the organization access page uses for identity audit entries. A factory
 * creates a new set of labels for each displayed item. Each label is bound to one text property of
 * the item, and the labels are stacked vertically in a fixed order.
 */
namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    /// <summary>
    /// Each call returns a new template. The lambda inside runs once for each row view the list
    /// creates, so rows never share labels.
    /// </summary>
    private static DataTemplate CreateIdentityAuditItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var accountName = new Label { FontAttributes = FontAttributes.Bold };
            // The typed lambda reads from the row's binding context, which must be a
            // FirebaseIdentityAuditItem. Being static, it captures nothing.
            accountName.SetBinding(Label.TextProperty, static (Services.FirebaseIdentityAuditItem item) => item.AccountName);

            var email = new Label();
            email.SetBinding(Label.TextProperty, static (Services.FirebaseIdentityAuditItem item) => item.Email);

            var lastSignIn = new Label();
            lastSignIn.SetBinding(Label.TextProperty, static (Services.FirebaseIdentityAuditItem item) => item.LastSignInText);

            var created = new Label();
            created.SetBinding(Label.TextProperty, static (Services.FirebaseIdentityAuditItem item) => item.CreatedText);

            var changeBreakdown = new Label();
            changeBreakdown.SetBinding(Label.TextProperty, static (Services.FirebaseIdentityAuditItem item) => item.RecordedChangeBreakdown);

            var recordedChanges = new Label();
            recordedChanges.SetBinding(Label.TextProperty, static (Services.FirebaseIdentityAuditItem item) => item.RecordedChangesText);

            var lastRecordedChange = new Label();
            lastRecordedChange.SetBinding(Label.TextProperty, static (Services.FirebaseIdentityAuditItem item) => item.LastRecordedChangeText);

            var status = new Label();
            status.SetBinding(Label.TextProperty, static (Services.FirebaseIdentityAuditItem item) => item.StatusText);

            var detail = new Label();
            detail.SetBinding(Label.TextProperty, static (Services.FirebaseIdentityAuditItem item) => item.Detail);

            // The order of Children sets the on-screen order from top to bottom, so the bold
            // account name heads each row.
            return new VerticalStackLayout
            {
                Children =
                {
                    accountName,
                    email,
                    lastSignIn,
                    created,
                    changeBreakdown,
                    recordedChanges,
                    lastRecordedChange,
                    status,
                    detail
                }
            };
        });
    }
}

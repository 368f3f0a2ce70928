/*
 * Request message whose reply is a BankAccountViewModel. It adds no members.
 */
using CharitySync.ViewModels;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CharitySync.Messages;

public sealed class RequestBankAccountViewModelMessage : RequestMessage<BankAccountViewModel>
{
}

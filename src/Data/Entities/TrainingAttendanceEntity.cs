/*
 * Holds one member's attendance at a training session and also serves as an editable view model.
 * It raises change notifications and keeps unmapped, non-serialized UI state for the signature
 * image and the member picker. Setting SelectedMember writes MemberId and a display name. Setting
 * it to null is ignored while a member id is stored.
 */
using CharitySync.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace CharitySync.Data.Entities;

public class TrainingAttendanceEntity : ObservableObject
{
    public string TrainingAttendanceId { get; set; } = UlidGenerator.NewUlid();

    public string TrainingSessionId { get; set; } = string.Empty;

    private string _memberId = string.Empty;
    public string MemberId
    {
        get => _memberId;
        set => SetProperty(field: ref _memberId, newValue: value);
    }

    public string? Agency { get; set; }
    public string? County { get; set; }
    public string? SignaturePath { get; set; }

    public long? CreatedAtUtc { get; set; }
    public long? UpdatedAtUtc { get; set; }
    public long? ServerUpdatedAtUtc { get; set; }
    public int? Version { get; set; }
    public int? Lamport { get; set; }
    public bool IsDeleted { get; set; }
    public long? DeletedAtUtc { get; set; }
    public string? LastModifiedByDeviceId { get; set; }
    public string? LastModifiedByUserId { get; set; }

    [NotMapped]
    [JsonIgnore]
    private byte[]? _signatureImageBytes;

    [NotMapped]
    [JsonIgnore]
    public byte[]? SignatureImageBytes
    {
        get => _signatureImageBytes;
        set
        {
            // CanDrawSignature is computed from these bytes, so it is notified only when the bytes
            // actually change.
            if (SetProperty(field: ref _signatureImageBytes, newValue: value))
            {
                OnPropertyChanged(nameof(CanDrawSignature));
            }
        }
    }

    [NotMapped]
    [JsonIgnore]
    public bool CanDrawSignature => SignatureImageBytes is not { Length: > 0 };

    [NotMapped]
    [JsonIgnore]
    public byte[]? PendingSignatureBytes { get; set; }

    [NotMapped]
    private string? _selectedMemberName;

    [NotMapped]
    public string? SelectedMemberName
    {
        get => _selectedMemberName;
        set => SetProperty(field: ref _selectedMemberName, newValue: value);
    }

    [NotMapped]
    private int _selectedMemberIndex = -1;

    [NotMapped]
    public int SelectedMemberIndex
    {
        get => _selectedMemberIndex;
        set => SetProperty(field: ref _selectedMemberIndex, newValue: value);
    }

    [NotMapped]
    private MemberEntity? _selectedMember;

    [NotMapped]
    public MemberEntity? SelectedMember
    {
        get => _selectedMember;
        set
        {
            // A null pushed by a binding cannot erase a saved member id. Null clears the selection
            // only when no id is stored.
            if (value is null && !string.IsNullOrWhiteSpace(MemberId))
            {
                return;
            }

            if (SetProperty(field: ref _selectedMember, newValue: value))
            {
                // Setting MemberId through its property also raises a change notification for
                // MemberId.
                MemberId = value?.MemberId ?? string.Empty;
                // Trim removes the stray space when one part of the name is blank, so a missing
                // first name leaves just the last name.
                SelectedMemberName = value is null ? string.Empty : $"{value.FirstName} {value.LastName}".Trim();
            }
        }
    }
}

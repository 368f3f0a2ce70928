namespace CharitySync.Services;

public sealed partial class FirebaseIncrementalSyncService : IFirebaseIncrementalSyncService
{
}

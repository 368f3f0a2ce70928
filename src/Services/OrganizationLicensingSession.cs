namespace CharitySync.Services
{
    /// <summary>Concrete <see cref="IOrganizationLicensingSession"/> backed by AuthService and the Firebase user session.</summary>
    public sealed class OrganizationLicensingSession : IOrganizationLicensingSession
    {
        private readonly AuthService _auth;
        private readonly IFirebaseUserSession _firebase;

        public OrganizationLicensingSession(AuthService auth, IFirebaseUserSession firebase)
        {
            _auth = auth;
            _firebase = firebase;
        }

        public string? MemberId => _auth.GetCurrentMemberId();
        public string? Uid => _firebase.UserId;
        public string? Email => _firebase.Email;
        public long Revision => _firebase.SessionRevision;

        public Task<bool> IsSignedInAsync() => _auth.IsAuthenticatedAsync();

        public async Task<bool> ReauthenticateAsync(string password, CancellationToken cancellationToken = default)
        {
            // Checked before capturing identity so a cancelled call never prompts a
            // reauthentication.
            cancellationToken.ThrowIfCancellationRequested();
            // Identity is read before the await so a sign-in change during reauthentication can be
            // detected afterwards.
            var member = MemberId;
            var uid = Uid;
            var ok = await _auth.ReauthenticateCurrentUserAsync(password).ConfigureAwait(false);
            // A success that arrives after cancellation is discarded by throwing rather than
            // returned.
            cancellationToken.ThrowIfCancellationRequested();
            // Bind the result to the identity that started the call; a different uid is not reauth.
            return ok && member == MemberId && uid == Uid;
        }
    }
}

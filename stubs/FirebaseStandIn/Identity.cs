// Stand-in for the Firebase backend (not Firebase): the Identity Toolkit and secure-token calls the
// app makes, with users kept in state.json and ID tokens shaped as JWTs signed with a local secret.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static FirebaseStandIn.Store;

namespace FirebaseStandIn;

/// <summary>
/// Issues and checks sign-in tokens for users kept as JSON objects in store.Users, and Caller wraps
/// the user that a verified token names. Toolkit and Refresh first compare the API key and then run
/// under store.Locked. Sign-up and password changes store a random 16-byte salt with a
/// PBKDF2-SHA256 hash, and Session adds a refresh token, keeping the newest ten, before minting a
/// one-hour HS256 token. Verify accepts a token only when its HMAC matches, its exp has not passed
/// and its user is not disabled. Out-of-band codes wait in the state's oobCodes until Update
/// consumes one within an hour of issue.
/// </summary>
sealed record Caller(JsonObject User)
{
    public string Uid => (string)User["uid"]!;
    public string Email => (string)User["email"]!;
    public string? MemberId => (string?)User["memberId"];
}

static class Identity
{
    const int TokenSeconds = 3600;

    public static JsonObject CreateUser(JsonObject users, string email, string? password, bool verified)
    {
        var uid = NewId()[..28];
        var user = new JsonObject
        {
            ["uid"] = uid, ["email"] = email.Trim().ToLowerInvariant(), ["emailVerified"] = verified,
            ["disabled"] = false, ["createdAtUtc"] = DateTimeOffset.UtcNow.ToString("O"), ["refreshTokens"] = new JsonArray(),
        };
        if (password is not null) SetPassword(user, password);
        users[uid] = user;
        return user;
    }

    static void SetPassword(JsonObject user, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        user["salt"] = Convert.ToBase64String(salt);
        user["hash"] = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));
    }

    static bool PasswordMatches(JsonObject user, string password) =>
        user["salt"] is not null && CryptographicOperations.FixedTimeEquals(
            Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String((string)user["salt"]!), 100_000, HashAlgorithmName.SHA256, 32),
            Convert.FromBase64String((string)user["hash"]!));

    public static JsonObject? ByEmail(Store store, string? email) =>
        store.Users.Select(pair => pair.Value!.AsObject())
            .FirstOrDefault(user => string.Equals((string?)user["email"], email?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static string IssueToken(Store store, JsonObject user)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = Base64Url.EncodeToString("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8);
        var claims = new JsonObject
        {
            ["iss"] = "firebase-stand-in", ["aud"] = (string?)store.State["projectId"], ["sub"] = (string)user["uid"]!,
            ["user_id"] = (string)user["uid"]!, ["email"] = (string)user["email"]!, ["email_verified"] = Flag(user, "emailVerified"),
            ["member_id"] = (string?)user["memberId"], ["iat"] = now, ["exp"] = now + TokenSeconds,
        };
        var body = header + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return body + "." + Base64Url.EncodeToString(HMACSHA256.HashData(store.Secret, Encoding.ASCII.GetBytes(body)));
    }

    /// <summary>The signed-in user of a Bearer header or an auth= query value, or null.</summary>
    public static Caller? Verify(Store store, HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : context.Request.Query["auth"].ToString();
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        var expected = HMACSHA256.HashData(store.Secret, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        byte[] signature;
        try { signature = Base64Url.DecodeFromChars(parts[2]); } catch (FormatException) { return null; }
        if (!CryptographicOperations.FixedTimeEquals(expected, signature)) return null;
        var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]));
        if (Num(claims, "exp") < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        var user = store.Users[Str(claims, "user_id")!]?.AsObject();
        return user is null || Flag(user, "disabled") ? null : new Caller(user);
    }

    static IResult Fail(string message) => Results.Json(new JsonObject
    {
        ["error"] = new JsonObject { ["code"] = 400, ["message"] = message, ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["reason"] = "invalid" }) },
    }, statusCode: 400);

    static JsonObject Session(Store store, JsonObject user)
    {
        var refresh = NewId() + NewId();
        var tokens = Arr(user, "refreshTokens");
        tokens.Add(refresh);
        while (tokens.Count > 10) tokens.RemoveAt(0);
        user["lastSignInAtUtc"] = DateTimeOffset.UtcNow.ToString("O");
        return new JsonObject
        {
            ["kind"] = "identitytoolkit#VerifyPasswordResponse", ["localId"] = (string)user["uid"]!, ["email"] = (string)user["email"]!,
            ["displayName"] = "", ["idToken"] = IssueToken(store, user), ["registered"] = true, ["refreshToken"] = refresh,
            ["expiresIn"] = TokenSeconds.ToString(),
        };
    }

    /// <summary>POST {IdentityToolkitBaseUrl}/accounts:{operation}?key=...</summary>
    public static IResult Toolkit(Store store, string operation, string key, JsonObject body) => store.Locked(() =>
    {
        if (key != store.ApiKey) return Fail("API key not valid. Please pass a valid API key.");
        var email = Str(body, "email")?.Trim();
        var password = Str(body, "password");
        switch (operation)
        {
            // The real Identity Toolkit signUp makes an anonymous user when no email and password
            // are given; this stub refuses that as INVALID_EMAIL, and its answer carries the
            // sign-in response kind rather than the sign-up one.
            case "accounts:signUp":
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return Fail("INVALID_EMAIL");
                if (ByEmail(store, email) is not null) return Fail("EMAIL_EXISTS");
                if (password is null || password.Length < 6) return Fail("WEAK_PASSWORD : Password should be at least 6 characters");
                return Results.Json(Session(store, CreateUser(store.Users, email, password, verified: false)));
            case "accounts:signInWithPassword":
            {
                var user = ByEmail(store, email);
                if (user is null || password is null || !PasswordMatches(user, password)) return Fail("INVALID_LOGIN_CREDENTIALS");
                return Flag(user, "disabled") ? Fail("USER_DISABLED") : Results.Json(Session(store, user));
            }
            case "accounts:sendOobCode":
                return SendOobCode(store, body);
            case "accounts:resetPassword":
            case "accounts:update":
                return Update(store, operation, body);
            // Operations the real Identity Toolkit offers, such as accounts:lookup or
            // accounts:delete, get OPERATION_NOT_ALLOWED in this stub.
            default:
                return Fail("OPERATION_NOT_ALLOWED");
        }
    });

    static IResult SendOobCode(Store store, JsonObject body)
    {
        var type = Str(body, "requestType");
        var user = type == "VERIFY_EMAIL" ? ByIdToken(store, Str(body, "idToken")) : ByEmail(store, Str(body, "email"));
        if (type == "VERIFY_EMAIL" && user is null) return Fail("INVALID_ID_TOKEN");
        if (type is not ("VERIFY_EMAIL" or "PASSWORD_RESET")) return Fail("INVALID_REQ_TYPE");
        // Like a project with e-mail enumeration protection: an unknown address still answers success.
        if (user is not null)
        {
            var code = NewId();
            Obj(store.State, "oobCodes")[code] = new JsonObject { ["uid"] = (string)user["uid"]!, ["type"] = type, ["at"] = Now() };
            // Nothing is e-mailed in this stub, unlike Firebase, which sends the message; the code
            // is handed to store.Record under mail instead.
            store.Record("mail", code, new JsonObject
            {
                ["to"] = (string)user["email"]!, ["requestType"] = type, ["oobCode"] = code, ["sentAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
                ["howToUse"] = type == "VERIFY_EMAIL"
                    ? "POST {IdentityToolkitBaseUrl}/accounts:update?key=API_KEY with {\"oobCode\":\"" + code + "\"}"
                    : "POST {IdentityToolkitBaseUrl}/accounts:resetPassword?key=API_KEY with {\"oobCode\":\"" + code + "\",\"newPassword\":\"...\"}",
            });
        }
        return Results.Json(new JsonObject { ["kind"] = "identitytoolkit#GetOobConfirmationCodeResponse", ["email"] = (string?)user?["email"] ?? Str(body, "email") });
    }

    static IResult Update(Store store, string operation, JsonObject body)
    {
        var code = Str(body, "oobCode");
        if (code is not null)
        {
            var oob = Obj(store.State, "oobCodes")[code]?.AsObject();
            if (oob is null || Now() - Num(oob, "at") > 3_600_000) return Fail("INVALID_OOB_CODE");
            var owner = store.Users[(string)oob["uid"]!]!.AsObject();
            Obj(store.State, "oobCodes").Remove(code);
            if ((string?)oob["type"] == "PASSWORD_RESET")
            {
                var newPassword = Str(body, "newPassword");
                if (newPassword is null || newPassword.Length < 6) return Fail("WEAK_PASSWORD : Password should be at least 6 characters");
                SetPassword(owner, newPassword);
                owner["requiresPasswordReset"] = false;
                owner["emailVerified"] = true;
                Arr(owner, "refreshTokens").Clear();
            }
            else owner["emailVerified"] = true;
            return Results.Json(new JsonObject { ["email"] = (string)owner["email"]!, ["requestType"] = (string?)oob["type"] });
        }
        if (operation != "accounts:update") return Fail("INVALID_OOB_CODE");
        var user = ByIdToken(store, Str(body, "idToken"));
        if (user is null) return Fail("INVALID_ID_TOKEN");
        var password = Str(body, "password");
        if (password is not null)
        {
            if (password.Length < 6) return Fail("WEAK_PASSWORD : Password should be at least 6 characters");
            SetPassword(user, password);
            user["requiresPasswordReset"] = false;
            Arr(user, "refreshTokens").Clear();
        }
        return Results.Json(Session(store, user));
    }

    static JsonObject? ByIdToken(Store store, string? idToken)
    {
        var context = new DefaultHttpContext();
        context.Request.Headers.Authorization = "Bearer " + idToken;
        return Verify(store, context)?.User;
    }

    /// <summary>POST {SecureTokenBaseUrl}/token?key=... (form grant_type=refresh_token).</summary>
    public static IResult Refresh(Store store, string key, IFormCollection form) => store.Locked(() =>
    {
        if (key != store.ApiKey) return Fail("API key not valid. Please pass a valid API key.");
        var refresh = form["refresh_token"].ToString();
        if (form["grant_type"] != "refresh_token" || refresh.Length == 0) return Fail("INVALID_GRANT_TYPE");
        var user = store.Users.Select(pair => pair.Value!.AsObject())
            .FirstOrDefault(candidate => Arr(candidate, "refreshTokens").Any(token => (string?)token == refresh));
        if (user is null) return Fail("INVALID_REFRESH_TOKEN");
        if (Flag(user, "disabled")) return Fail("USER_DISABLED");
        return Results.Json(new JsonObject
        {
            ["id_token"] = IssueToken(store, user), ["refresh_token"] = refresh, ["user_id"] = (string)user["uid"]!,
            ["expires_in"] = TokenSeconds.ToString(), ["token_type"] = "Bearer", ["project_id"] = (string?)store.State["projectId"],
        });
    });
}

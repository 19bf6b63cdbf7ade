/*
 * Creates web users, checks their credentials and replaces their passwords, hashing with ASP.NET
 * Core Identity's PasswordHasher and storing through WebUserRepository. Input is validated before
 * any hash is computed or the repository is called. Authenticate reports failure through
 * WebAuthenticationResult instead of throwing.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using PririFen.Models.WebServer;

namespace PririFen.Services.WebServer;

public sealed class WebAccountService
{
    private readonly WebUserRepository _repository;
    private readonly PasswordHasher<WebUser> _passwordHasher = new();

    public WebAccountService(WebUserRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        // Storage is initialized here in the constructor, before any other method can run.
        _repository.InitializeDatabase();
    }

    public WebUser CreateUser(
        string username,
        string displayName,
        string password,
        WebUserRole role = WebUserRole.User)
    {
        ValidateUsername(username);
        ValidatePassword(password);

        // A blank display name falls back to the trimmed username, so (" bob ", " ") gives "bob"
        // for both.
        var user = new WebUser
        {
            Username = username.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? username.Trim() : displayName.Trim(),
            Role = role,
            IsEnabled = true
        };
        user.PasswordHash = _passwordHasher.HashPassword(user, password);

        try
        {
            // SQLite error code 19 from the insert is rethrown as an InvalidOperationException
            // about a duplicate username.
            _repository.CreateUser(user);
            return user;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            throw new InvalidOperationException("A web user with this username already exists.", ex);
        }
    }

    public WebAuthenticationResult Authenticate(string username, string password)
    {
        // Blank input, unknown users and disabled users all return the same Failed result.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            return WebAuthenticationResult.Failed;
        }

        var user = _repository.FindByUsername(username);
        if (user is null || !user.IsEnabled)
        {
            return WebAuthenticationResult.Failed;
        }

        var verification = _passwordHasher.VerifyHashedPassword(user, user.PasswordHash, password);
        if (verification == PasswordVerificationResult.Failed)
        {
            return WebAuthenticationResult.Failed;
        }

        if (verification == PasswordVerificationResult.SuccessRehashNeeded)
        {
            // A hash in an older format is replaced on the user object before the login is
            // recorded.
            user.PasswordHash = _passwordHasher.HashPassword(user, password);
        }

        _repository.RecordSuccessfulLogin(user);
        return new WebAuthenticationResult(true, user);
    }

    public void SetPassword(WebUser user, string password)
    {
        ArgumentNullException.ThrowIfNull(user);
        ValidatePassword(password);

        user.PasswordHash = _passwordHasher.HashPassword(user, password);
        _repository.UpdateUser(user);
    }

    private static void ValidateUsername(string username)
    {
        var normalized = username.Trim();
        // Length is counted after trimming, so "  ab  " has 2 characters and is rejected.
        if (normalized.Length is < 3 or > 64 || normalized.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException(
                "Username must contain 3 to 64 characters without whitespace.",
                nameof(username));
        }
    }

    private static void ValidatePassword(string password)
    {
        // Passwords are not trimmed, so surrounding spaces count toward the limit.
        if (password.Length is < 10 or > 256)
        {
            throw new ArgumentException(
                "Password must contain 10 to 256 characters.",
                nameof(password));
        }
    }
}

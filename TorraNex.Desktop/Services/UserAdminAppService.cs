/*
 * Manages which users belong to a company and with what role: it lists members, searches for
 * registered users outside the company, adds, removes and re-roles members. Each public method
 * first checks the caller-supplied actor role with Permissions.CanManageUsers, then opens a fresh
 * context from the factory and confirms that the actor is a member of the company. Mutating
 * methods append an audit entry through that same context before SaveChanges. The service keeps
 * one owner per company: the owner membership holds UserRole.SuperUser, and the company's
 * OwnerUserId is updated alongside it.
 */
using TorraNex.Core.Audit;
using TorraNex.Core.Entities;
using TorraNex.Core.Enums;
using TorraNex.Core.Security;
using TorraNex.Data;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace TorraNex.Desktop.Services;

public sealed class UserAdminAppService
{
    /// <summary>
    /// Each call creates and disposes its own context, so no tracked entities are shared between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<BrickDbContext> _factory;
    private readonly IAuditWriter _audit;

    public UserAdminAppService(IDbContextFactory<BrickDbContext> factory, IAuditWriter audit)
    {
        _factory = factory;
        _audit = audit;
    }

    /// <summary>
    /// Username is filled from the user's EmailOrUsername.
    /// </summary>
    public sealed record MembershipRow(Guid UserId, string Username, UserRole Role);

    public IReadOnlyList<MembershipRow> ListMemberships(Guid companyId, Guid actorUserId, UserRole actorRole)
    {
        if (!Permissions.CanManageUsers(actorRole))
        {
            throw new InvalidOperationException("Not allowed.");
        }

        using var db = _factory.CreateDbContext();
        // Only membership is verified here; the role checks rely on the actorRole argument as
        // passed.
        EnsureMembership(db, actorUserId, companyId);

        // Results are ordered by EmailOrUsername. A company with no memberships yields an empty
        // list.
        return db.CompanyMemberships
            .AsNoTracking()
            .Include(m => m.User)
            .Where(m => m.CompanyId == companyId)
            .OrderBy(m => m.User.EmailOrUsername)
            .Select(m => new MembershipRow(m.UserId, m.User.EmailOrUsername, m.Role))
            .ToList();
    }

    public IReadOnlyList<UserSearchHit> SearchRegisteredUsersNotInCompany(
        Guid companyId,
        Guid actorUserId,
        UserRole actorRole,
        string query)
    {
        if (!Permissions.CanManageUsers(actorRole))
        {
            throw new InvalidOperationException("Not allowed.");
        }

        // A null query throws here. After trimming, fewer than two characters returns no hits; for
        // example " a " trims to "a", which has length 1.
        query = query.Trim();
        if (query.Length < 2)
        {
            return Array.Empty<UserSearchHit>();
        }

        // Both sides are lower-cased, so matching is a case-insensitive substring test. The second
        // filter drops anyone who already has a membership in this company, and at most 30 hits
        // are returned.
        var needle = query.ToLowerInvariant();

        using var db = _factory.CreateDbContext();
        EnsureMembership(db, actorUserId, companyId);

        return db.Users
            .AsNoTracking()
            .Where(u => u.EmailOrUsername.ToLower().Contains(needle))
            .Where(u => !db.CompanyMemberships.Any(m => m.UserId == u.Id && m.CompanyId == companyId))
            .OrderBy(u => u.EmailOrUsername)
            .Take(30)
            .Select(u => new UserSearchHit(u.Id, u.EmailOrUsername))
            .ToList();
    }

    public void AddRegisteredMember(
        Guid companyId,
        Guid actorUserId,
        UserRole actorRole,
        Guid inviteeUserId,
        UserRole newRole)
    {
        if (!Permissions.CanManageUsers(actorRole))
        {
            throw new InvalidOperationException("Not allowed.");
        }

        // Only an actor holding SuperUser may grant SuperUser, even though other roles pass the
        // general permission check.
        if (newRole == UserRole.SuperUser && actorRole != UserRole.SuperUser)
        {
            throw new InvalidOperationException("Only the company owner can assign the owner role.");
        }

        using var db = _factory.CreateDbContext();
        EnsureMembership(db, actorUserId, companyId);

        var user = db.Users.FirstOrDefault(u => u.Id == inviteeUserId);
        if (user is null)
        {
            throw new InvalidOperationException("User not found.");
        }

        // Rejects duplicates, so a user never gets a second membership in the same company.
        if (db.CompanyMemberships.Any(m => m.UserId == user.Id && m.CompanyId == companyId))
        {
            throw new InvalidOperationException("User already in company.");
        }

        var now = DateTimeOffset.UtcNow;

        // Adding an owner is refused while any SuperUser membership exists. Otherwise the
        // company's OwnerUserId is pointed at the new member; First throws if the company row is
        // missing.
        if (newRole == UserRole.SuperUser)
        {
            if (db.CompanyMemberships.Any(m => m.CompanyId == companyId && m.Role == UserRole.SuperUser))
            {
                throw new InvalidOperationException("Company already has an owner.");
            }

            var c = db.Companies.First(c => c.Id == companyId);
            c.OwnerUserId = user.Id;
            c.UpdatedAtUtc = now;
        }

        db.CompanyMemberships.Add(new CompanyMembership
        {
            UserId = user.Id,
            CompanyId = companyId,
            Role = newRole
        });

        _audit.Append(
            db,
            companyId,
            actorUserId,
            AuditActionTypes.MembershipAdded,
            "CompanyMembership",
            user.Id,
            $"Added {user.EmailOrUsername} as {newRole}.",
            JsonSerializer.Serialize(new { UserId = user.Id, role = newRole.ToString() }));

        // The membership, any owner update and the audit entry are persisted together by this
        // single save.
        db.SaveChanges();
    }

    public void RemoveUserFromCompany(
        Guid companyId,
        Guid actorUserId,
        UserRole actorRole,
        Guid targetUserId)
    {
        if (!Permissions.CanManageUsers(actorRole))
        {
            throw new InvalidOperationException("Not allowed.");
        }

        using var db = _factory.CreateDbContext();
        EnsureMembership(db, actorUserId, companyId);

        // First throws InvalidOperationException when the target is not a member of this company.
        var membership = db.CompanyMemberships
            .Include(m => m.User)
            .First(m => m.CompanyId == companyId && m.UserId == targetUserId);

        // Blocks removing the owner, so the company is not left without one through this path.
        if (membership.Role == UserRole.SuperUser)
        {
            throw new InvalidOperationException("Transfer ownership to another member before removing the owner.");
        }

        // Falls back to the GUID text for the audit message when the related user was not loaded.
        var email = membership.User?.EmailOrUsername ?? targetUserId.ToString();
        db.CompanyMemberships.Remove(membership);

        _audit.Append(
            db,
            companyId,
            actorUserId,
            AuditActionTypes.MembershipRemoved,
            "CompanyMembership",
            targetUserId,
            $"Removed {email} from the company.",
            JsonSerializer.Serialize(new { UserId = targetUserId }));

        db.SaveChanges();
    }

    public void SetRole(
        Guid companyId,
        Guid actorUserId,
        UserRole actorRole,
        Guid targetUserId,
        UserRole newRole)
    {
        if (!Permissions.CanManageUsers(actorRole))
        {
            throw new InvalidOperationException("Not allowed.");
        }

        using var db = _factory.CreateDbContext();
        EnsureMembership(db, actorUserId, companyId);

        // The demotion save below happens inside this transaction, so a later failure leaves both
        // roles unchanged.
        using var tx = db.Database.BeginTransaction();
        var membership = db.CompanyMemberships.First(x => x.CompanyId == companyId && x.UserId == targetUserId);
        var oldRole = membership.Role;

        // Non-owners can neither alter the owner's membership nor promote anyone to owner.
        if (actorRole != UserRole.SuperUser)
        {
            if (oldRole == UserRole.SuperUser)
            {
                throw new InvalidOperationException("Only the company owner can change the owner role.");
            }

            if (newRole == UserRole.SuperUser)
            {
                throw new InvalidOperationException("Only the company owner can transfer ownership.");
            }
        }

        // Example: an owner who is the only SuperUser sets their own role to Admin; the count is
        // 1, so the call throws.
        if (oldRole == UserRole.SuperUser && newRole != UserRole.SuperUser)
        {
            var supers = db.CompanyMemberships.Count(x => x.CompanyId == companyId && x.Role == UserRole.SuperUser);
            if (supers <= 1)
            {
                throw new InvalidOperationException("Cannot remove the only super user.");
            }
        }

        // Example: owner A promotes B; A is demoted to Admin and saved, then B becomes SuperUser
        // and the company owner. If B already owns the company, nothing is demoted and only
        // OwnerUserId and the timestamp are rewritten.
        if (newRole == UserRole.SuperUser)
        {
            var previousOwner = db.CompanyMemberships
                .FirstOrDefault(x => x.CompanyId == companyId && x.Role == UserRole.SuperUser);
            if (previousOwner is not null && previousOwner.UserId != targetUserId)
            {
                previousOwner.Role = UserRole.Admin;
                // Saved first: the database holds at most one super user per company, so the
                // demotion must be written before the promotion.
                db.SaveChanges();
            }

            var c = db.Companies.First(c => c.Id == companyId);
            c.OwnerUserId = targetUserId;
            c.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }

        // The role change, any demotion and the company owner update are committed together by
        // the transaction below.
        membership.Role = newRole;
        // No JSON details are recorded for role changes; the message carries the old and new
        // roles.
        _audit.Append(
            db,
            companyId,
            actorUserId,
            AuditActionTypes.MembershipRoleChanged,
            "CompanyMembership",
            targetUserId,
            $"Role changed: {oldRole} → {newRole}.",
            null);
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>
    /// Throws InvalidOperationException when the user has no membership in the company. Every
    /// public method calls it before reading or changing any data.
    /// </summary>
    private static void EnsureMembership(BrickDbContext db, Guid userId, Guid companyId)
    {
        if (!db.CompanyMemberships.Any(m => m.UserId == userId && m.CompanyId == companyId))
        {
            throw new InvalidOperationException("No membership for company.");
        }
    }
}

/*
 * Links one user to one company and gives that user a UserRole there.
 */
using TorraNex.Core.Enums;

namespace TorraNex.Core.Entities;

public class CompanyMembership
{
    public Guid UserId { get; set; }

    public Guid CompanyId { get; set; }

    public UserRole Role { get; set; }

    public User? User { get; set; }

    public Company? Company { get; set; }
}

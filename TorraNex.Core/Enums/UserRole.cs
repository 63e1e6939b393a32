/*
 * Three membership roles, numbered 0 for SuperUser through 2 for Operator.
 */
namespace TorraNex.Core.Enums;

public enum UserRole
{
    SuperUser = 0,

    Admin = 1,

    Operator = 2,
}

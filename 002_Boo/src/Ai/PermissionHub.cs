namespace Boo.Ai;

public enum PermissionDecision
{
    Allow,
    AllowAlways,
    Deny,
}

public enum PermissionMode
{
    Edit,
    ReadOnly,
    Full,
    Safe,
}

namespace Enums
{
    internal enum LicenseMode
    {
        Trial_Days
    }
}

/*
 * Declares three dialog outcomes, with None as the zero value.
 */
namespace ZaldaDex.Cookbook;

public enum DialogResult
{
    None = 0,
    Primary = 1,
    Secondary = 2,
}

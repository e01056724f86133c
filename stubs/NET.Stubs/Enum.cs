// Stand-in for the maker's NET.Extensions.Enum package (not served by any registry).
namespace NET.Extensions.Enum;

public enum EnvironmentName
{
    Development,
    Staging,
    Production
}

using System.Linq;

namespace TalneNia.Core;

/// <summary>A user, as presented in search results.</summary>
public sealed record Person(
    long UserId, string Name, string Role, bool Online,
    string Designation = "", string Department = "",
    string CompanyMail = "", string? EmployeeId = null)
{
    /// <summary>Designation · Department, the display line under the name.</summary>
    public string Title => string.Join(" · ", new[] { Designation, Department }
        .Where(x => !string.IsNullOrEmpty(x)));
}

/// <summary>The logged-in user and their organisation.</summary>
public sealed record Me(long UserId, string Name, string Role, string Company);

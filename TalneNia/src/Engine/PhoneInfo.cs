using System.Security.Cryptography;

namespace TalneNia.Engine;

/// <summary>
/// A registered phone, resolved to plain text — used briefly while serving a request, never stored.
/// UserId is the stable numeric identity whose folder the phone's files live in.
/// </summary>
public sealed record PhoneInfo(ECDsa Key, string Folder, string Owner, string Device, string Person, long UserId);

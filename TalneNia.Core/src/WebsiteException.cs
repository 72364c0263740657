using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalneNia.Core;

/// <summary>A call the website refused, and what it said in plain words.</summary>
public sealed class WebsiteException : Exception
{
    /// <summary>
    /// Status keeps the number the thrower gave, alongside the plain-words message.
    /// </summary>
    public WebsiteException(string message, int status) : base(message) => Status = status;
    public int Status { get; }
}

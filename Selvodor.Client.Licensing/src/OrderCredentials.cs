namespace Selvodor.Client.Licensing;

/// <summary>The shop order a device registered with; a refresh by order uses it.</summary>
public sealed record OrderCredentials(string OrderNumber, string Email);

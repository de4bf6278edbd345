namespace VdiClient.Core;

/// <summary>One message in the support chat.</summary>
public sealed record SupportMessage(bool FromUser, string Body, long At);

namespace ObvoLia.App.ViewModels;

/// <summary>One pulse bar — a sample, a lost sample, or a pending one.</summary>
public sealed record PingBar(double Height, bool Lost, bool Pending);

/*
 * Lists the four states a tweak's status can take.
 */
namespace ObvoLia.App.Services;

public enum UiTweakState { NotApplied, Applied, NotApplicable, Blocked }

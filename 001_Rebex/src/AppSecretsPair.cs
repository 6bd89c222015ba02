#region Using

using System.Collections.Generic;
using System.Diagnostics;

#endregion

/// <summary>
/// A stage of ClientHandshakeState's query chain (RFC 8446 section 4's server flight): the earlier stages and this stage's result; compared by value.
/// </summary>
internal sealed class AppSecretsPair<TPrevious, TAppSecrets>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TPrevious previous;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TAppSecrets appSecrets;

    [DebuggerHidden]
    public AppSecretsPair(TPrevious previous, TAppSecrets appSecrets)
    {
        this.previous = previous;
        this.appSecrets = appSecrets;
    }

    public TPrevious Previous => this.previous;

    public TAppSecrets AppSecrets => this.appSecrets;

    /// <summary>
    /// Null fields compare equal through the default comparer, and a pair with other type arguments
    /// is never equal.
    /// </summary>
    [DebuggerHidden]
    public override bool Equals(object value) =>
        value is AppSecretsPair<TPrevious, TAppSecrets> other
        && EqualityComparer<TPrevious>.Default.Equals(this.previous, other.previous)
        && EqualityComparer<TAppSecrets>.Default.Equals(this.appSecrets, other.appSecrets);

    /// <summary>
    /// The fields fold as (seed * -1521134295 + h1) * -1521134295 + h2. Unchecked lets the products
    /// wrap instead of throwing.
    /// </summary>
    [DebuggerHidden]
    public override int GetHashCode() =>
        unchecked((-659966740 * -1521134295 + EqualityComparer<TPrevious>.Default.GetHashCode(this.previous)) * -1521134295
            + EqualityComparer<TAppSecrets>.Default.GetHashCode(this.appSecrets));

    /// <summary>
    /// A null field prints as nothing between the separators.
    /// </summary>
    [DebuggerHidden]
    public override string ToString() =>
        string.Format(null, "{{ previous = {0}, appSecrets = {1} }}", this.previous?.ToString(), this.appSecrets?.ToString());
}

using System;

/// <summary>
/// The resolver (IFilterStage) through which a provider finds the providers of paths it does not own.
/// </summary>
internal interface IIdentified
{
	void MarkDisposed();

	void SetOwner(IFilterStage stage);

	void ReleaseOwner(IFilterStage stage);

	IFilterStage GetOwner();

	void TransformOwner(Func<IFilterStage, IFilterStage> transformFunc);

	NodeRegistry2 GetBackend();
}

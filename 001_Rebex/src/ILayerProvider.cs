using System.Threading.Tasks;

/// <summary>
/// A channel layer that holds received data of its own: it tells how many bytes it can hand out
/// without reading from the layer below (for TLS, decrypted application data not yet read).
/// </summary>
internal interface ILayerProvider
{
	Task<int> GetLayerInfoAsync();
}

/// <summary>
/// サーバー鍵交換のハンドシェイク役
/// </summary>
internal class PskFallbackHandler : HandshakeConnectionState
{
    /// <summary>
    /// コンストラクター
    /// </summary>
    /// <param name="factory">ハンドシェイクの生成役</param>
    /// <param name="next">次のハンドシェイク役</param>
    /// <param name="serializer">メッセージのシリアライズ役</param>
    public PskFallbackHandler(IHandshakeFactory factory, HandshakeConnectionState next, IMessageSerializer serializer) : base(factory, serializer, next, HandshakeMessageType.ServerKeyExchange)
    {
    }
}

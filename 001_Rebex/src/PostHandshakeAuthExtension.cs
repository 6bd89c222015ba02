using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents post-handshake client authentication.
/// https://tools.ietf.org/html/rfc8446#section-4.2.6
/// </summary>
internal struct PostHandshakeAuthExtension : IEquatable<PostHandshakeAuthExtension>
{
  /// <summary>
  /// The delegate is cached once, so callers that pass the parser around share one instance instead
  /// of allocating a new one each time.
  /// </summary>
  [Sensitive]
  private static Func<Extension, PostHandshakeAuthExtension> postHandshakeParser = new Func<Extension, PostHandshakeAuthExtension>(Deserialize);

  /// <summary>
  /// Gets the parser creating the extension from a base extension.
  /// </summary>
  public static Func<Extension, PostHandshakeAuthExtension> PostHandshakeParser
  {
    get { return postHandshakeParser; }
  }

  /// <summary>
  /// Determines whether the specified instance is equal to this instance.
  /// </summary>
  /// <param name="other">The instance to compare.</param>
  /// <returns>Always <c>true</c>.</returns>
  public Boolean Equals(PostHandshakeAuthExtension other)
  {
    // The extension carries no data, so any two instances are equal.
    return true;
  }

  /// <summary>
  /// Determines whether the specified object is equal to this instance.
  /// </summary>
  /// <param name="obj">The object to compare.</param>
  /// <returns><c>true</c> if the object is a <see cref="PostHandshakeAuthExtension" />.</returns>
  public override Boolean Equals(Object obj)
  {
    if(obj == null)
      return false;

    return obj is PostHandshakeAuthExtension && Equals((PostHandshakeAuthExtension)obj);
  }

  /// <summary>
  /// Returns a hash code for this instance.
  /// </summary>
  /// <returns>A hash code for this instance.</returns>
  public override Int32 GetHashCode()
  {
    // Every instance hashes to the same value, which keeps this consistent with Equals always
    // returning true.
    return GetType().GetHashCode();
  }

  /// <summary>
  /// Converts this post-handshake authentication to extension.
  /// </summary>
  /// <param name="postHandshakeAuthExtension">The post handshake authentication extension.</param>
  /// <returns>Derived extension.</returns>
  public static implicit operator Extension(PostHandshakeAuthExtension postHandshakeAuthExtension)
  {
    return postHandshakeAuthExtension.ToExtension();
  }

  /// <summary>
  /// Creates the <see cref="PostHandshakeAuthExtension" /> from a specified base extension.
  /// </summary>
  /// <param name="extension">The extension.</param>
  /// <returns>Deserialized instance.</returns>
  public static implicit operator PostHandshakeAuthExtension(Extension extension)
  {
    return Deserialize(extension);
  }

  /// <summary>
  /// Deserializes the specified extension.
  /// </summary>
  /// <param name="extension">The extension.</param>
  /// <exception cref="InvalidCastException"></exception>
  /// <exception cref="DecodeException"></exception>
  private static PostHandshakeAuthExtension Deserialize(Extension extension)
  {
    // A wrong type raises InvalidCastException, not DecodeException, so callers can tell a
    // misrouted extension apart from malformed data.
    if(extension.Type != ExtensionType.PostHandshakeAuth)
      throw new InvalidCastException();

    using(var bigEndianDataReader = ReaderFactory.Default.CreateReader(extension.Data))
    {
      //must be empty according to RFC https://tools.ietf.org/html/rfc8446#section-4.2.6
      if(bigEndianDataReader.ReadUInt16() != 0)
        throw new DecodeException("Invalid raw (byte[]) data for extension.");
      // The length must be zero and no bytes may follow it; both conditions are needed for the
      // body to count as empty.
      if(!ListReader.IsEndOfData(bigEndianDataReader))
        throw new DecodeException("Invalid raw (byte[]) data for extension.");
    }

    return new PostHandshakeAuthExtension();
  }

  /// <summary>
  /// Converts this instance to extension.
  /// </summary>
  /// <returns>The extension.</returns>
  public Extension ToExtension()
  {
    //struct { } PostHandshakeAuth;

    const UInt16 dataLength = 0;

    // The declared length of 0 describes the body, while the writer still emits the two-byte zero
    // length.
    return new TypedExtension<PostHandshakeAuthExtension>(ExtensionType.PostHandshakeAuth, this, stream =>
    {
      stream.WriteUInt16(0);
    }, dataLength);
  }
}

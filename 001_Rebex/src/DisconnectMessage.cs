using System;
using System.Text;

/// <summary>
/// Disconnect (Packet Sent by both sides)
/// </summary>

internal class DisconnectMessage:SshMessage {

uint reasonCode;// ErrorCode

  /// <summary>
  /// Codes 1 to 15 map directly onto SshErrors; 0 and anything above 15 come back as Unknown, so a
  /// peer's out-of-range code never becomes an undefined enum value.
  /// </summary>
  public SshErrors Reason { get { return reasonCode>=1 && reasonCode<=15 ? (SshErrors)reasonCode : SshErrors.Unknown; } }

string description;// DescriptionString

  public string Description => this.description;

string languageTag;// LanguageTag


// serialize
public override void Write(EncodingMemoryStream writer) {
  WriteByte(writer,1);//  SSH_MESSAGE_DISCONNECT

// Reason Code (uint)
WriteUInt32(writer,reasonCode);
// Description (string)
WriteString(writer,description);
// Language Tag (string)
WriteString(writer,languageTag);
}


// constructors
public DisconnectMessage(uint code, string text){
  reasonCode=code;// ErrorCode  
  // TrimEnd removes every trailing period, not just one, so "Closed..." is sent as "Closed". A
  // null text throws here.
  description=text.TrimEnd('.');// DescriptionString
  // An empty language tag is still written as a length-prefixed string of length zero.
  languageTag="";// LanguageTag
}

// unserialize
public DisconnectMessage(byte[] buffer,int offset,int count,Encoding encoding) {
var reader=new SshReader(buffer,offset,count,encoding);
byte messageId=reader.ReadByte();
// The first byte must be the disconnect id; any other id is reported as a protocol error before
// the remaining fields are read.
if (messageId!=1) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));
reasonCode=reader.ReadUInt32();// ErrorCode  
description=reader.ReadString();// DescriptionString
languageTag=reader.ReadString();// LanguageTag
}

}


/// <summary>
/// Ignore Message (Packet Sent by both sides)
/// </summary>

internal class PayloadMessage:SshMessage {

  /// <summary>
  /// This one instance is shared by every caller, so its zero-length array must not be swapped or
  /// filled.
  /// </summary>
  public readonly static PayloadMessage Empty=new PayloadMessage(new byte[0]);

  byte[] data;


// serialize
public override void Write(EncodingMemoryStream writer) {
WriteByte(writer,2);//  SSH_MESSAGE_IGNORE

// A null payload writes a zero length, giving the same bytes on the wire as an empty array.
if (data!=null) {
// Data (byte[])
WriteBinary(writer,data,false);
}else{
// Data length (uint)
WriteUInt32(writer,0);
}
}


// constructors
public PayloadMessage(byte[] payload) => data=payload;// Data (byte[])

// unserialize
public PayloadMessage(byte[] buffer,int offset,int count,Encoding encoding) {
var reader=new SshReader(buffer,offset,count,encoding);
byte messageId=reader.ReadByte();
if (messageId!=2) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));
data=reader.ReadBinary();// Data (byte[])
}
}

/// <summary>
/// Debug Message (Packet Sent by both sides)
/// </summary>

internal class DebugMessage:SshMessage {

bool alwaysDisplay;// AlwaysDisplay
string message;// Message
string languageTag;// LanguageTag
  public string Message => this.message;


// unserialize
public DebugMessage(byte[] buffer,int offset,int count,Encoding encoding) {
var reader=new SshReader(buffer,offset,count,encoding);
byte messageId=reader.ReadByte();
if (messageId!=4) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));
alwaysDisplay=reader.ReadBoolean();// AlwaysDisplay
message=reader.ReadString();// Message
languageTag=reader.ReadString();// LanguageTag
}

}


/// <summary>
/// Service Request (Packet Sent by client)
/// </summary>

internal class ServiceAcceptMessage:SshMessage {

string serviceName;// ServiceName

// serialize
public override void Write(EncodingMemoryStream writer) {
WriteByte(writer,6);//  SSH_MESSAGE_SERVICE_REQUEST

// Service Name (string)
WriteString(writer,serviceName);
}


// constructors
public ServiceAcceptMessage(string name) => serviceName=name;// ServiceName

// unserialize
public ServiceAcceptMessage(byte[] buffer,int offset,int count,Encoding encoding) {
var reader=new SshReader(buffer,offset,count,encoding);
byte messageId=reader.ReadByte();
if (messageId!=6) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));
serviceName=reader.ReadString();// ServiceName
}
}

/// <summary>
/// Service Accept (Packet Sent by server)
/// </summary>

internal class ServiceRequestMessage:SshMessage {

string serviceName;// ServiceName

// serialize
public override void Write(EncodingMemoryStream writer) {
WriteByte(writer,5);//  SSH_MESSAGE_SERVICE_ACCEPT

// Service Name (string)
WriteString(writer,serviceName);
}


// constructors
public ServiceRequestMessage(string name) => serviceName=name;// ServiceName

// unserialize
public ServiceRequestMessage(byte[] buffer,int offset,int count,Encoding encoding) {
var reader=new SshReader(buffer,offset,count,encoding);
byte messageId=reader.ReadByte();
if (messageId!=5) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));
serviceName=reader.ReadString();// ServiceName
}
}

/// <summary>
/// Unimplemented Packet (Packet Sent by server)
/// </summary>

internal class UnimplementedMessage:SshMessage {

int sequenceNumber;// SequenceNumber

// serialize
public override void Write(EncodingMemoryStream writer) {
WriteByte(writer,3);//  SSH_MESSAGE_UNIMPLEMENTED

// Sequence Number (uint)
WriteInt32(writer,sequenceNumber);
}

// constructors
public UnimplementedMessage(int number) => sequenceNumber=number;// SequenceNumber

// unserialize
public UnimplementedMessage(byte[] buffer,int offset,int count,Encoding encoding) {
var reader=new SshReader(buffer,offset,count,encoding);
byte messageId=reader.ReadByte();
if (messageId!=3) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));
sequenceNumber=reader.ReadInt32();// SequenceNumber
}
}

/// <summary>
/// Extension Info (Packet Sent by both sides)
/// (RFC 8308)
/// </summary>

internal class ExtensionInfoMessage:SshMessage {
/// <summary>
/// Returns null when the peer sent no server-sig-algs entry. The lookup ignores case because the
/// dictionary uses OrdinalIgnoreCase.
/// </summary>
public string GetServerSigAlgs() {// RFC 8308, section 3.1
if (!extensions.TryGetValue("server-sig-algs",out var value)) return null;
return CodePageProvider.Default.GetString(value);}


// extension dictionary
System.Collections.Generic.Dictionary<string,byte[]> extensions=new System.Collections.Generic.Dictionary<string,byte[]>(System.StringComparer.OrdinalIgnoreCase);

// serialize
public override void Write(EncodingMemoryStream writer) {
WriteByte(writer,7);//  SSH_MSG_EXT_INFO

// Number of extensions (uint32)
WriteInt32(writer,extensions.Count);

// Extensions go out in the dictionary's enumeration order; the count written above always matches
// the number of entries.
foreach (var extension in extensions) {

// Extension name (string)
WriteString(writer,extension.Key);

// Extension value (byte[])
WriteBinary(writer,extension.Value,false);
}
}

// unserialize
public ExtensionInfoMessage(byte[] buffer,int offset,int count,Encoding encoding) {

var reader=new SshReader(buffer,offset,count,encoding);
byte messageId=reader.ReadByte();
if (messageId!=7) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));

// The count is read as a signed int, so a value with the top bit set is negative and the loop
// below reads no extensions.
int remaining=reader.ReadInt32();// number of extensions

while (remaining-->0) {// for each extension..
var name=reader.ReadString();// name
var value=reader.ReadBinary();// value
// Assignment rather than Add, so a repeated name, even in different case, keeps only the last
// value and does not throw.
extensions[name]=value;
}
}

}


/// <summary>
/// Key Exchange Init (Packet Sent by both sides first)
/// </summary>

internal class KeyExchangeInitMessage:SshMessage {
/// <summary>
/// The cookie is exactly 16 bytes and carries no length field of its own.
/// </summary>
private byte[] cookie=new byte[16];// Cookie (fixní velikost 16 bytù!)
internal string[] KeyExchangeAlgorithms { get; private set; }

internal string[] ServerHostKeyAlgorithms { get; private set; }

internal string[] EncryptionAlgorithmsClientToServer { get; private set; }

internal string[] EncryptionAlgorithmsServerToClient { get; private set; }

internal string[] MacAlgorithmsClientToServer { get; private set; }

internal string[] MacAlgorithmsServerToClient { get; private set; }

internal string[] CompressionAlgorithmsClientToServer { get; private set; }

internal string[] CompressionAlgorithmsServerToClient { get; private set; }

string[] languagesClientToServer={ };// LanguagesClientToServer
string[] languagesServerToClient={ };// LanguagesServerToClient
bool firstKexPacketFollows;// FirstKexPacketFollows

public bool FirstKexPacketFollows => this.firstKexPacketFollows;

public bool IsCompatibleWith(KeyExchangeInitMessage other) {
// An empty key-exchange list on either side means the lists can never be compatible.
if (KeyExchangeAlgorithms.Length==0 || other.KeyExchangeAlgorithms.Length==0) return false;//chybìjící klíèe výmìny
if (ServerHostKeyAlgorithms.Length==0 || other.ServerHostKeyAlgorithms.Length==0) return false;//chybìjící host klíèe
// Only the first entries of each side are compared. For example, {"a","b"} and {"a","c"} are
// compatible, but {"b","a"} and {"a","b"} are not, even though they share names.
if (KeyExchangeAlgorithms[0]!=other.KeyExchangeAlgorithms[0]) return false;
if (ServerHostKeyAlgorithms[0]!=other.ServerHostKeyAlgorithms[0]) return false;
return true;
}

/// <summary>
/// The outer loop walks the preferred list, so its order decides the result. With preferred
/// {"x","y"} and supported {"y","x"} the result is "x". Returns null when no name is shared or
/// either list is empty.
/// </summary>
static string FindFirstMatch(string[] preferred,string[] supported) {
for (int i=0;i<preferred.Length;i++) {
 for (int j=0;j<supported.Length;j++) {
  if (preferred[i]==supported[j]) return supported[j];
 }
}
return null;
}

public KeyExchangeMethod NegotiateAlgorithms(KeyExchangeInitMessage other,out Rebex.Net.SshKeyExchangeAlgorithm keyExchange,out string keyExchangeName,out Rebex.Net.SshHostKeyAlgorithm hostKey,out string hostKeyName) {
  // The peer's list is passed as the preferred one, so the peer's ordering wins among the names
  // both sides support.
  keyExchangeName=FindFirstMatch(other.KeyExchangeAlgorithms,this.KeyExchangeAlgorithms);
  keyExchange=Rebex.Net.SshCipher.ParseKeyExchangeAlgorithm(keyExchangeName,out var hashAlgorithm,out int groupBits,out int keySize,out string curveName);

  hostKeyName=FindFirstMatch(other.ServerHostKeyAlgorithms,this.ServerHostKeyAlgorithms);
  hostKey=Rebex.Net.SshCipher.ParseHostKeyAlgorithm(hostKeyName);

  // If no algorithm is agreed, or a name parses to None, no method is created and the caller
  // receives null.
  if (keyExchange==Rebex.Net.SshKeyExchangeAlgorithm.None || hostKey==Rebex.Net.SshHostKeyAlgorithm.None) return null;
  // The groupBits value returned by the parser selects the method: -1 means an elliptic curve, 0
  // means a group negotiated through group exchange, and any other value is the size of a fixed
  // group in bits.
  if (groupBits==-1) return new EllipticCurveExchangeMethod(hostKeyName,curveName,hashAlgorithm,keySize);
  if (groupBits==0) return new GroupExchangeMethod(hostKeyName,hashAlgorithm);
  return new FixedGroupExchangeMethod(groupBits,hostKeyName,hashAlgorithm);
}

public CipherTransform GetClientToServerEncryption(KeyExchangeInitMessage other)
{
// The transform is built even when no name matched; a null Cipher signals that case, and null is
// returned instead of an unusable transform.
CipherTransform transform=new CipherTransform(FindFirstMatch(other.EncryptionAlgorithmsClientToServer,EncryptionAlgorithmsClientToServer),true);
if (transform.Cipher!=null) return transform;
return null;
}

public CipherTransform GetServerToClientEncryption(KeyExchangeInitMessage other)
{
CipherTransform transform=new CipherTransform(FindFirstMatch(other.EncryptionAlgorithmsServerToClient,EncryptionAlgorithmsServerToClient),false);
if (transform.Cipher!=null) return transform;
return null;
}

public MacAlgorithm GetClientToServerMac(KeyExchangeInitMessage other) => MacAlgorithm.Create(FindFirstMatch(other.MacAlgorithmsClientToServer,this.MacAlgorithmsClientToServer));
public MacAlgorithm GetServerToClientMac(KeyExchangeInitMessage other) => MacAlgorithm.Create(FindFirstMatch(other.MacAlgorithmsServerToClient,this.MacAlgorithmsServerToClient));

public string GetClientToServerCompression(KeyExchangeInitMessage other) => GetSupportedCompression(FindFirstMatch(other.CompressionAlgorithmsClientToServer,CompressionAlgorithmsClientToServer));
public string GetServerToClientCompression(KeyExchangeInitMessage other) => GetSupportedCompression(FindFirstMatch(other.CompressionAlgorithmsServerToClient,CompressionAlgorithmsServerToClient));

/// <summary>
/// Only the two zlib names are kept. Any other agreed name, including "none", maps to null, the
/// same result as no match at all.
/// </summary>
static string GetSupportedCompression(string name) {
if (name=="zlib") return name;
if (name=="zlib@openssh.com") return name;
return null;
}

// serialize
public override void Write(EncodingMemoryStream writer) {
WriteByte(writer,20);//  SSH_MESSAGE_KEXINIT
// Random bytes (Cookie) (fixed size of (16)
WriteBinary(writer,cookie,true);
// Key Exchange Algorithms (name-list)
WriteNameList(writer,KeyExchangeAlgorithms);
// Host Key Algorithms (name-list)
WriteNameList(writer,ServerHostKeyAlgorithms);
// Encryption Algorithms client to server (name-list)
WriteNameList(writer,EncryptionAlgorithmsClientToServer);
// Encryption Algorithms server to client (name-list)
WriteNameList(writer,EncryptionAlgorithmsServerToClient);
// MAC Algorithms client to server (name-list)
WriteNameList(writer,MacAlgorithmsClientToServer);
// MAC Algorithms server to client (name-list)
WriteNameList(writer,MacAlgorithmsServerToClient);
// Compression Algorithms client to server (name-list)
WriteNameList(writer,CompressionAlgorithmsClientToServer);
// Compression Algorithms server to client (name-list)
WriteNameList(writer,CompressionAlgorithmsServerToClient);
// Languages client to server (name-list)
WriteNameList(writer,languagesClientToServer);
// Languages server to client (name-list)
WriteNameList(writer,languagesServerToClient);
// First kex packet follows
WriteBoolean(writer,firstKexPacketFollows);
// Reserved for future extension
WriteUInt32(writer,0);
}

// constructor
public KeyExchangeInitMessage(AccessPolicy policy,string profile) {
   // A fresh random cookie is generated for each message built here.
   BinaryHelpers.FillRandomBytes(cookie,0,cookie.Length);// Cookie
   // Host-key algorithms are listed before key-exchange algorithms only in this constructor; the
   // order on the wire is fixed by Write.
   ServerHostKeyAlgorithms=policy.GetHostKeyAlgorithms(true, Rebex.Net.SshHostKeyAlgorithm.Any, Rebex.Net.SshHostKeyAlgorithm.Any);//HostKeyAlgorithms 
   KeyExchangeAlgorithms=policy.GetKeyExchangeAlgorithms();// KeyExchangeAlgorithms  
   // Both directions share one array instance, so changing one list changes the other.
   EncryptionAlgorithmsServerToClient=EncryptionAlgorithmsClientToServer=policy.GetEncryptionAlgorithms(profile);// EncryptionAlgorithms 
   MacAlgorithmsServerToClient=MacAlgorithmsClientToServer=policy.GetMacAlgorithms(profile);// MacAlgorithms 
   CompressionAlgorithmsServerToClient=CompressionAlgorithmsClientToServer=policy.GetCompressionAlgorithms();// CompressionAlgorithms 
   // Language lists are always empty when this side builds the message.
   languagesServerToClient=languagesClientToServer=new string[0];// Languages 
}

// unserialize
public KeyExchangeInitMessage(byte[] buffer,int offset,int count,Encoding encoding) {
var reader=new SshReader(buffer,offset,count,encoding);

byte messageId=reader.ReadByte();
if (messageId!=20) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));
// Exactly 16 raw bytes are taken, with no length prefix, before the first name-list.
cookie=reader.ReadBytes(16);// Cookie (fixní velikost 16 bytù!)
// The name-lists must be read in this exact order; the wire format has no field tags.
KeyExchangeAlgorithms=reader.ReadNameList();// KeyExchangeAlgorithms
ServerHostKeyAlgorithms=reader.ReadNameList();// HostKeyAlgorithms
EncryptionAlgorithmsClientToServer=reader.ReadNameList();// EncryptionAlgorithmsClientToServer
EncryptionAlgorithmsServerToClient=reader.ReadNameList();// EncryptionAlgorithmsServerToClient
MacAlgorithmsClientToServer=reader.ReadNameList();// MACAlgorithmsClientToServer
MacAlgorithmsServerToClient=reader.ReadNameList();// MACAlgorithmsServerToClient
CompressionAlgorithmsClientToServer=reader.ReadNameList();// CompressionAlgorithmsClientToServer
CompressionAlgorithmsServerToClient=reader.ReadNameList();// CompressionAlgorithmsServerToClient
languagesClientToServer=reader.ReadNameList();// LanguagesClientToServer
languagesServerToClient=reader.ReadNameList();// LanguagesServerToClient
firstKexPacketFollows=reader.ReadBoolean();// FirstKexPacketFollows
// The reserved word is consumed and its value ignored.
reader.ReadUInt32();// Reserved for future extension
}
}

/// <summary>
/// New Keys (Packet Sent by both sides)
/// </summary>

internal class NewKeysMessage:SshMessage {

// serialize
public override void Write(EncodingMemoryStream writer) => WriteByte(writer,21);//  SSH_MSG_NEWKEYS

// default constructor
public NewKeysMessage() {}

// unserialize
public NewKeysMessage(byte[] buffer,int offset,int count,Encoding encoding) {
// Only the id byte is read; this message carries no fields.
var messageId=new SshReader(buffer,offset,count,encoding).ReadByte();
if (messageId!=21) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));
}
}

/// <summary>
/// ECDH Key Exchange Init (Packet Sent by client)
/// </summary>

internal class KeyExchangeMessage:SshMessage {

byte[] clientPublicKey;// ClientPublicKey

// serialize
public override void Write(EncodingMemoryStream writer) {
WriteByte(writer,30);//  SSH_MSG_KEX_ECDH_INIT

// Client Public Key (string)
WriteBinary(writer,clientPublicKey,false);
}

// constructors
public KeyExchangeMessage(byte[] publicKey) => clientPublicKey=publicKey;// ClientPublicKey

/// <summary>
/// Subclasses use this to write the stored key under their own message id.
/// </summary>
protected byte[] GetData() => clientPublicKey;
}

/// <summary>
/// ECDH Key Exchange Reply (Packet Sent by server)
/// </summary>

internal class DhKeyExchangeReplyMessage:SshMessage {

byte[] hostKey;// HostKey
byte[] serverPublicKey;// ServerPublicKey
byte[] signature;// Signature
// acessors
public byte[] GetServerPublicValue() => serverPublicKey;
public byte[] GetSignatureBlob() {
// A 40-byte signature on an ssh-dss host key is treated as a bare blob. It is wrapped below as a
// type string followed by the blob, so callers always receive the type-prefixed form.
int length=signature.Length;

// 'old' signature (dlouhý blob, jeden blok pro celý podpis)?
if (length==40) {// ssh-dss
// The host key blob begins with its key-type string, which is read here to confirm the type.
var reader=new SshReader(hostKey,0,hostKey.Length,CodePageProvider.Default);
string keyType=reader.ReadString();
if (keyType=="ssh-dss") {

  // vytvoø nový (SSH_MESSAGE_KEX_DH_RESPONSE-like) podpis
  EncodingMemoryStream writer=new EncodingMemoryStream(CodePageProvider.Default);
  WriteString(writer,keyType);
  WriteBinary(writer,signature,false);
  return writer.ToArray();

}}//ssh-dss, length==40

// return (<len>, <blob>)
return signature;

}

public byte[] GetHostKey() => this.hostKey;

// unserialize
protected DhKeyExchangeReplyMessage(byte[] buffer,int offset,int count,ChannelControlType expectedType,Encoding encoding) {
var reader=new SshReader(buffer,offset,count,encoding);
byte messageId=reader.ReadByte();
// The expected id comes from the caller, so subclasses reuse this parser for their own reply id.
if (messageId!=(byte)expectedType) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));
hostKey=reader.ReadBinary();// HostKey
serverPublicKey=reader.ReadBinary();// ServerPublicKey
signature=reader.ReadBinary();// Signature
}

// constructor
public DhKeyExchangeReplyMessage(byte[] buffer,int offset,int count,Encoding encoding) : this(buffer, offset, count, ChannelControlType.KexDhReply, encoding) { }
}

/// <summary>
/// Key Exchange Reply (Packet Sent by server)
/// </summary>

internal class KeyExchangeRespondMessage:KeyExchangeMessage {

// serialize
public override void Write(EncodingMemoryStream writer) {
WriteByte(writer,32);//  SSH_MSG_KEX_DH_GEX_INIT

// The payload is the public key held by the base class.
byte[] data=GetData();
WriteBinary(writer,data,false);
}

// constructors
public KeyExchangeRespondMessage(byte[] publicKey) : base(publicKey) { }
}


/// <summary>
/// Diffie-Hellman Group Size Request
/// </summary>

internal class DhGroupRequestMessage:SshMessage {

readonly int minimumSize;// MinimumSize
readonly int preferredSize;// PreferredSize
readonly int maximumSize;// MaximumSize

// serialize
public override void Write(EncodingMemoryStream writer) {
WriteByte(writer,34);//  SSH_MSG_KEX_DH_GEX_REQUEST
// Negative sizes wrap when cast; for example, -1 is sent as 4294967295.
WriteUInt32(writer,(uint)minimumSize);// MinimumSize
WriteUInt32(writer,(uint)preferredSize);// PreferredSize
WriteUInt32(writer,(uint)maximumSize);// MaximumSize
}

// constructors
public DhGroupRequestMessage(int minimum,int preferred,int maximum) {
 minimumSize=minimum;// MinimumSize
 preferredSize=preferred;// PreferredSize
 maximumSize=maximum;// MaximumSize
}
}


/// <summary>
/// Diffie-Hellman Group Size Request (old format)
/// </summary>

internal class DhGroupRequestOldMessage:SshMessage {

readonly int preferredSize;// DesiredSize

// serialize
public override void Write(EncodingMemoryStream writer) {
WriteByte(writer,30);//  SSH_MSG_KEX_DH_GEX_REQUEST_OLD
// The same cast applies; a negative preferred size is sent as a large unsigned value.
WriteUInt32(writer,(uint)preferredSize);// DesiredSize
}

// constructors
public DhGroupRequestOldMessage(int preferred) => preferredSize=preferred;// DesiredSize
}


/// <summary>
/// Diffie-Hellman Group (Packet Sent by server)
/// </summary>

internal class EcdhKeyExchangeMessage:SshMessage {

readonly byte[] prime;// P
readonly byte[] generator;// G

/// <summary>
/// Both values are returned exactly as read, without any range or size check.
/// </summary>
public byte[] GetFirstValue() => prime;// P (mpint)
public byte[] GetSecondValue() => generator;// G (mpint)

// unserialize
public EcdhKeyExchangeMessage(byte[] buffer,int offset,int count,Encoding encoding) {
var reader=new SshReader(buffer,offset,count,encoding);
byte messageId=reader.ReadByte();
if (messageId!=31) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));
// P and G are taken as length-prefixed binaries in this order; a short buffer fails inside the
// reader.
prime=reader.ReadBinary();// P
generator=reader.ReadBinary();// G
}
}


/// <summary>
/// Group Exchange Reply (Packet Sent by server)
/// </summary>

internal class GroupKeyExchangeReplyMessage:DhKeyExchangeReplyMessage {

// unserialize
public GroupKeyExchangeReplyMessage(byte[] buffer,int offset,int count,Encoding encoding) : base(buffer, offset, count, ChannelControlType.KexDhGexReply, encoding) { }
}


/// <summary>
/// ECDH Key Exchange Init (Packet Sent by client)
/// </summary>

internal class KeyExchangeDataMessage:SshMessage {

byte[] clientPublicKey;// ClientPublicKey
// serialize
public override void Write(EncodingMemoryStream writer) {
WriteByte(writer,30);//  SSH_MSG_KEX_ECDH_INIT
WriteBinary(writer,clientPublicKey,false);
}

// constructors
public KeyExchangeDataMessage(byte[] publicKey) => clientPublicKey=publicKey;// ClientPublicKey

protected byte[] GetData() => clientPublicKey;}

/// <summary>
/// ECDH Key Exchange Reply (Packet Sent by server)
/// </summary>

internal class KeyExchangeReplyBaseMessage:SshMessage {

byte[] hostKey;// HostKey
byte[] serverPublicKey;// ServerPublicKey
byte[] signature;// Signature

public byte[] GetServerPublicValue() => serverPublicKey;
public byte[] GetSignature() => signature;
public byte[] GetHostKey() => hostKey;

// unserialize
protected KeyExchangeReplyBaseMessage(byte[] buffer,int offset,int count,ChannelControlType expectedType,Encoding encoding) {

var reader=new SshReader(buffer,offset,count,encoding);
byte messageId=reader.ReadByte();
// The id byte is compared with the expected type before any field is parsed, so a wrong packet
// never fills the fields.
if (messageId!=(byte)expectedType) throw new Rebex.Net.SshException(SshErrors.ProtocolError,StringFormatter.Format("Unexpected packet {0}.",new object[]{messageId}));
hostKey=reader.ReadBinary();// HostKey
serverPublicKey=reader.ReadBinary();// ServerPublicKey
signature=reader.ReadBinary();// Signature
}

// constructors
public KeyExchangeReplyBaseMessage(byte[] buffer,int offset,int count,Encoding encoding) : this(buffer, offset, count, ChannelControlType.KexDhReply, encoding) { }
}

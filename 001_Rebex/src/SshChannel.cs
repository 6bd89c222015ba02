/*
 * Runs the server side of one SSH connection channel and sits between the session, which delivers
 * parsed channel packets to ProcessPacket, and a Subsystem handler that does the actual work.
 * Channel requests ("shell", "exec", "subsystem") pick and start a handler through the container,
 * or AttachSubsystem binds one directly; "pty-req" and "window-change" collect terminal settings
 * for it. Incoming data is counted against the local window and forwarded to the handler, which
 * then tops the window back up; outgoing data from RequestData is cut to the remote window and the
 * packet size limit. The flag set in _state, guarded by _sync, records start, EOF and close in
 * each direction and gates every send and receive. All outgoing packets reuse one
 * OutboundPacketWriter, so each is filled and sent under a lock on that writer.
 */
using System;
using Rebex;
using Rebex.Net.Protocols.Ssh.Packets;

internal class SshChannel : ChannelBase3, IChannel
{
  private readonly int _localChannel;
  private readonly int _remoteChannel;
  private readonly OutboundPacketWriter _writer;
  private readonly ChannelBase4 _session;
  /// <summary>
  /// Opens handlers by name; shell and exec requests pass a null name.
  /// </summary>
  private readonly ChannelContainer _container;
  private readonly DateTime _creationTime;
  private readonly uint _maxPacketSize;
  /// <summary>
  /// Window counters are long so that adding a 32-bit WINDOW_ADJUST increment cannot wrap and the
  /// result can be checked against uint.MaxValue.
  /// </summary>
  private long _localWindow;
  private long _remoteWindow;
  private long _bytesReceived;
  private long _bytesSent;
  /// <summary>
  /// Flag set of the channel's lifecycle; zero means no handler has started and nothing has been
  /// exchanged, which StartSubsystem and AttachSubsystem require.
  /// </summary>
  private ChannelState2 _state;
  private Subsystem _subsystem;
  /// <summary>
  /// Set only by an accepted "pty-req"; while null, "window-change" requests are refused.
  /// </summary>
  private string _terminalType;
  private int _terminalWidth;
  private int _terminalHeight;
  /// <summary>
  /// Guards _state and both windows. Code holding it may take the _writer lock to send, but no code
  /// takes _sync while holding _writer.
  /// </summary>
  private object _sync = new object();

  public int LocalChannelNumber => _localChannel;

  public int RemoteChannelNumber => _remoteChannel;

  bool IChannel.IsClosed => (_state & ChannelState2.CloseReceived) == ChannelState2.CloseReceived;

  int IChannel.DataTypeCode => _localChannel;

  string IChannel.ChannelName => _session.RemoteVersion;

  string ChannelBase3.SubsystemName
  {
    get
    {
      if (_subsystem == null)
        return "none";
      return _subsystem.ChannelType;
    }
  }

  Subsystem ChannelBase3.Subsystem => _subsystem;

  DateTime ChannelBase3.CreationTime => _creationTime;

  long ChannelBase3.BytesReceived => _bytesReceived;

  long ChannelBase3.BytesSent => _bytesSent;

  internal SshChannel(ChannelBase4 session, ChannelContainer container, ChannelOpenPacket openPacket, ChannelOpenConfirmationPacket confirmation, bool openedLocally)
  {
    _creationTime = DateTime.Now.ToUniversalTime();
    // When the channel was opened locally, our channel number comes from the open packet we sent
    // and the peer's from its confirmation; otherwise the two packets swap roles.
    if (openedLocally)
    {
      _remoteChannel = confirmation.SenderChannel;
      _remoteWindow = confirmation.MaxPacketSize;
      _localChannel = openPacket.SenderChannel;
      _localWindow = openPacket.MaxPacketSize;
      // Clamped into 256..32768 bytes, so 100 becomes 256 and 65536 becomes 32768.
      _maxPacketSize = Math.Min(32768u, Math.Max(confirmation.WindowSize, 256u));
    }
    else
    {
      _remoteChannel = openPacket.SenderChannel;
      _remoteWindow = openPacket.MaxPacketSize;
      _localChannel = confirmation.SenderChannel;
      _localWindow = confirmation.MaxPacketSize;
      _maxPacketSize = Math.Min(32768u, Math.Max(openPacket.WindowSize, 256u));
    }
    // The writer stamps every outgoing packet with the peer's channel number.
    _writer = new OutboundPacketWriter(_remoteChannel);
    _session = session;
    _container = container;
  }

  public void Close(int? exitCode)
  {
    lock (_sync)
    {
      // Close runs at most once, and never after NotifyRemoteClosed has set SessionClosed.
      if ((_state & ChannelState2.CloseSent) == ChannelState2.CloseSent)
        return;
      if ((_state & ChannelState2.SessionClosed) == ChannelState2.SessionClosed)
        return;
      _state |= ChannelState2.CloseSent;
      // The exit status goes out as an "exit-status" request before CLOSE, so the peer sees it
      // first.
      if (exitCode.HasValue)
        SendMessage(new ChannelRequest("exit-status", exitCode.Value));
      SendPacket(SshPacketType.SSH_MSG_CHANNEL_CLOSE);
    }
  }

  public void EndOfTransmission()
  {
    lock (_sync)
    {
      // At most one EOF is sent; once EofSent is set, RequestData throws.
      if ((_state & ChannelState2.EofSent) == ChannelState2.EofSent)
        return;
      if ((_state & ChannelState2.SessionClosed) == ChannelState2.SessionClosed)
        return;
      _state |= ChannelState2.EofSent;
      SendPacket(SshPacketType.SSH_MSG_CHANNEL_EOF);
    }
  }

  /// <summary>
  /// Returns how many bytes were handed to the session. This can be less than count when the remote
  /// window runs out. After SessionClosed it reports the whole count as sent.
  /// </summary>
  public int RequestData(int dataType, byte[] buffer, int offset, int count)
  {
    ArgumentValidator.ValidateBuffer(buffer, offset, count);
    int sent = 0;
    while (count > 0)
    {
      int chunk;
      lock (_sync)
      {
        if ((_state & ChannelState2.SessionClosed) == ChannelState2.SessionClosed)
          return sent + count;
        // Sending needs Started set and EofSent clear. Sending before a handler has started, or after our
        // own EOF, is a protocol error.
        if ((_state & (ChannelState2.Started | ChannelState2.EofSent)) != ChannelState2.Started)
          throw new SshException(false, DisconnectReason.ProtocolError, "Data cannot be sent in the current channel state.");
        if (_remoteWindow == 0)
          return sent;
        // Each packet carries the smallest of the packet size limit, the bytes left and the remote
        // window. With a limit of 32768, count 50000 and window 40000, the first pass sends 32768
        // (window 7232), the second 7232 (window 0), and the third returns 40000.
        chunk = (int)Math.Min(Math.Min((long)_maxPacketSize, (long)count), _remoteWindow);
        // The window is reserved under _sync before sending, so concurrent callers cannot spend
        // the same bytes twice.
        _remoteWindow -= chunk;
      }

      // The writer is shared by every send on this channel, so filling and sending must happen
      // under one lock.
      lock (_writer)
      {
        _writer.SetPendingData(dataType, buffer, offset, chunk);
        _session.SendPacket(_writer, null);
      }

      sent += chunk;
      _bytesSent += chunk;
      offset += chunk;
      count -= chunk;
    }
    return sent;
  }

  public int RequestData(byte[] buffer, int offset, int count) => RequestData(-1, buffer, offset, count);

  void IChannel.Terminate() => Close(null);

  private void SendPacket(SshPacketType packetType)
  {
    lock (_writer)
    {
      _writer.BeginMessageType(packetType);
      _session.SendPacket(_writer, null);
    }
  }

  private void SendMessage(ChannelMessage message)
  {
    lock (_writer)
    {
      _writer.BeginPacket(message);
      _session.SendPacket(_writer, null);
    }
  }

  /// <summary>
  /// Hands the bytes to the handler first, then lets UpdateWindow decide whether the peer may send
  /// more.
  /// </summary>
  private void OnDataReceived(byte[] buffer, int offset, int count)
  {
    _subsystem.ForwardData(buffer, offset, count);
    UpdateWindow();
  }

  /// <summary>
  /// A top-up is sent only when the local window has fallen below half of the handler's size (MaxPacketSize).
  /// With MaxPacketSize 65536 and 20000 left, the increment is 45536 and the window goes back to 65536. With
  /// 40000 left, nothing is sent.
  /// </summary>
  public void UpdateWindow()
  {
    lock (_sync)
    {
      uint increment = 0u;
      int windowSize = _subsystem.MaxPacketSize;
      // A local window larger than the handler's size is left alone.
      if (windowSize >= _localWindow && _localWindow < windowSize / 2)
      {
        increment = (uint)(windowSize - _localWindow);
        _localWindow = windowSize;
      }
      if (increment > 0u)
        SendMessage(new ChannelWindowAdjust(increment));
    }
  }

  private bool StartSubsystem(string subsystemName, string command, bool wantReply)
  {
    lock (_sync)
    {
      // Only a fresh channel can start a handler. These early refusals send no reply here;
      // ProcessPacket answers FAILURE when one was wanted.
      if (_state != 0)
        return false;
      if (_subsystem != null)
        return false;
    }

    string error;
    bool initialized = false;
    try
    {
      // OpenStream reports an unknown or refused handler as null plus an error text; exceptions
      // during lookup or setup are turned into the same text.
      _subsystem = _container.OpenStream(subsystemName, command, out error);
      if (_subsystem != null)
      {
        // Terminal type and size from an earlier "pty-req" are passed before Initialize; without
        // one the type is null and the sizes are zero.
        _subsystem.ReceiveData(_terminalType, _terminalWidth, _terminalHeight);
        _subsystem.Initialize(this, command);
        initialized = true;
      }
    }
    catch (Exception ex)
    {
      error = ex.ToString();
    }

    if (!initialized)
    {
      // The comma appears only with a command: name "sftp" with no command logs "(sftp)", while an
      // exec of "ls" logs "(, ls)".
      _session.LogFormat(LogLevel.Error, "Error while initializing subsystem ({0}{1}{2}): {3}", new object[] { subsystemName, command != null ? ", " : "", command, error });
      if (wantReply)
        SendPacket(SshPacketType.SSH_MSG_CHANNEL_FAILURE);
      return false;
    }

    lock (_sync)
    {
      // Started is set before Start2 starts the handler, so data it sends right away is accepted.
      // UpdateWindow then opens the local window for incoming data.
      _state |= ChannelState2.Started;
      _subsystem.Start2();
      UpdateWindow();
      if (wantReply)
        SendPacket(SshPacketType.SSH_MSG_CHANNEL_SUCCESS);
    }
    return true;
  }

  /// <summary>
  /// Binds a ready-made handler without a container lookup, terminal data or reply, under the same
  /// fresh-channel rule as StartSubsystem.
  /// </summary>
  internal bool AttachSubsystem(Subsystem subsystem)
  {
    if (subsystem == null)
      throw new ArgumentNullException("subsystem");

    lock (_sync)
    {
      if (_state != 0)
        return false;
      if (_subsystem != null)
        return false;
    }

    _subsystem = subsystem;

    lock (_sync)
    {
      _state |= ChannelState2.Started;
      _subsystem.Start2();
      UpdateWindow();
    }
    return true;
  }

  internal void ProcessPacket(SshPacketType packetType, BigEndianWriter packet, int sequenceNumber)
  {
    // After NotifyRemoteClosed, any packet for this channel causes a disconnect.
    if ((_state & ChannelState2.SessionClosed) == ChannelState2.SessionClosed)
      throw new SshException(true, DisconnectReason.ProtocolError, "Received packet in an unsuitable channel state.");

    switch (packetType)
    {
      case SshPacketType.SSH_MSG_CHANNEL_WINDOW_ADJUST:
        {
          uint increment = packet.ReadUInt32();
          lock (_sync)
          {
            _remoteWindow += increment;
            // With a window of 4294967000, an increment of 1000 gives 4294968000, which exceeds
            // uint.MaxValue and disconnects.
            if (_remoteWindow > uint.MaxValue)
              throw new SshException(true, DisconnectReason.ProtocolError, "Remote window size overflow.");
          }
          return;
        }

      case SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA:
      case SshPacketType.SSH_MSG_CHANNEL_DATA:
        {
          if (packetType == SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA)
            packet.ReadInt32();
          int length = packet.ReadInt32();
          // Empty data returns before the state and window checks.
          if (length == 0)
            return;
          lock (_sync)
          {
            // Incoming data is accepted only after a handler has started and before the peer's EOF
            // (EofReceived).
            if ((_state & (ChannelState2.Started | ChannelState2.EofReceived)) != ChannelState2.Started)
              throw new SshException(true, DisconnectReason.ProtocolError, "Received data in an unsuitable channel state.");
            // A negative length or one larger than the remaining window ends the connection
            // instead of driving the window below zero.
            if (length < 0 || length > _localWindow)
              throw new SshException(true, DisconnectReason.ProtocolError, "Received too much data, exceeding the local window size.");
            _localWindow -= length;
            _bytesReceived += length;
          }
          // Forwarding runs outside _sync; Skip then moves the reader past the payload that was
          // handed over.
          OnDataReceived(packet.GetBuffer(), packet.Position, length);
          packet.Skip(length);
          return;
        }

      case SshPacketType.SSH_MSG_CHANNEL_EOF:
        lock (_sync)
        {
          // A second EOF from the peer is a protocol error.
          if ((_state & ChannelState2.EofReceived) == ChannelState2.EofReceived)
            throw new SshException(true, DisconnectReason.ProtocolError, "Received EOF in an unsuitable channel state.");
          _state |= ChannelState2.EofReceived;
          // With no handler there is nothing to shut down, so the channel is closed right away.
          if (_subsystem == null)
          {
            Close(null);
            return;
          }
        }
        _subsystem.ShutdownSend();
        return;

      case SshPacketType.SSH_MSG_CHANNEL_CLOSE:
        lock (_sync)
        {
          // A second CLOSE is a protocol error; the handler is told about the first one outside
          // the lock.
          if ((_state & ChannelState2.CloseReceived) == ChannelState2.CloseReceived)
            throw new SshException(true, DisconnectReason.ProtocolError, "Received EOF in an unsuitable channel state.");
          _state |= ChannelState2.CloseReceived;
          if (_subsystem == null)
            return;
        }
        _subsystem.Close();
        return;

      case SshPacketType.SSH_MSG_CHANNEL_REQUEST:
        {
          ChannelRequest request = new ChannelRequest(packet);
          _session.LogFormat(LogLevel.Debug, "Received SSH_MSG_CHANNEL_REQUEST: {0}('{1}').", new object[] { request.RequestType, request.Command });
          switch (request.RequestType)
          {
            case "shell":
              if (StartSubsystem(null, null, request.WantReply))
                return;
              break;
            case "exec":
              if (StartSubsystem(null, request.Command, request.WantReply))
                return;
              break;
            case "subsystem":
              if (StartSubsystem(request.Command, null, request.WantReply))
                return;
              break;
            case "pty-req":
              // Terminal settings are accepted only before a handler exists and only when both
              // sizes pass SetTerminalSize.
              if (_subsystem == null && SetTerminalSize(request))
              {
                _terminalType = request.Command;
                if (request.WantReply)
                  SendPacket(SshPacketType.SSH_MSG_CHANNEL_SUCCESS);
                return;
              }
              break;
            case "window-change":
              // Resizing needs an earlier accepted "pty-req"; a running handler gets the new size
              // at once.
              if (_terminalType != null && SetTerminalSize(request))
              {
                if (_subsystem != null)
                  _subsystem.ReceiveData(_terminalType, _terminalWidth, _terminalHeight);
                if (request.WantReply)
                  SendPacket(SshPacketType.SSH_MSG_CHANNEL_SUCCESS);
                return;
              }
              break;
          }
          // Unknown request types and any refused request end here.
          if (request.WantReply)
            SendPacket(SshPacketType.SSH_MSG_CHANNEL_FAILURE);
          return;
        }

      case SshPacketType.SSH_MSG_CHANNEL_SUCCESS:
      case SshPacketType.SSH_MSG_CHANNEL_FAILURE:
        throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");

      default:
        // Any other packet type is answered with UNIMPLEMENTED, carrying the received packet's
        // sequence number.
        _session.SendPacket(new UnimplementedPacket(sequenceNumber), null);
        return;
    }
  }

  private bool SetTerminalSize(ChannelRequest request)
  {
    int height = request.Height;
    int width = request.Width;
    // Both sizes must lie in 2..999, so 80x24 is accepted and a width of 1 rejects the whole
    // request; the fields change only when both pass.
    if (height < 2 || height > 999)
      return false;
    if (width < 2 || width > 999)
      return false;
    _terminalHeight = height;
    _terminalWidth = width;
    return true;
  }

  /// <summary>
  /// Marks the channel with SessionClosed, after which Close, SendEof and SendData do nothing and any
  /// incoming packet is an error.
  /// </summary>
  internal void NotifyRemoteClosed()
  {
    lock (_sync)
    {
      _state |= ChannelState2.SessionClosed;
      if (_subsystem == null)
        return;
    }
    _subsystem.Close();
  }

  /// <summary>
  /// One reusable packet per channel that is in one of three modes at a time: a channel message, a
  /// bare packet type, or a data slice.
  /// </summary>
  private class OutboundPacketWriter : SshPacket
  {
    private ChannelMessage _message;
    private int _dataType;
    private byte[] _data;
    private int _offset;
    private int _count;
    private readonly int _channelNumber;

    /// <summary>
    /// Every payload starts with the peer's channel number, followed by the message body, nothing,
    /// or an optional type code and the data.
    /// </summary>
    protected override void WritePayload(BigEndianWriter writer)
    {
      {
        writer.WriteInt32(_channelNumber);

        if (_message != null)
        {
          _message.WriteTo(writer);
          return;
        }

        if (_data == null)
          return;

        // The code -1 selects plain CHANNEL_DATA, which has no type field; any other value is
        // written as the extended data type.
        if (_dataType != -1)
        {
          writer.WriteInt32(_dataType);
        }

        writer.WriteString(_data, _offset, _count);
      }
    }

    public OutboundPacketWriter(int channelNumber) : base(default(SshPacketType)) => _channelNumber = channelNumber;

    /// <summary>
    /// Each Begin method clears the data slice, and SetPendingData clears the message, so a payload
    /// never mixes modes.
    /// </summary>
    public void BeginPacket(ChannelMessage message)
    {
      _message = message;
      PacketType = message.MessageType;
      _data = null;
    }

    public void BeginMessageType(SshPacketType packetType)
    {
      _message = null;
      PacketType = packetType;
      _data = null;
    }

    public void SetPendingData(int dataType, byte[] data, int offset, int count)
    {
      SshPacketType type;
      ArgumentValidator.ValidateBuffer(data, offset, count);
      {
        type = (dataType == -1) ? SshPacketType.SSH_MSG_CHANNEL_DATA : SshPacketType.SSH_MSG_CHANNEL_EXTENDED_DATA;

        _data = data;
        _offset = offset;
        _count = count;

        _message = null;
      }

      {
        PacketType = type;

        _dataType = dataType;
        return;
      }
    }

    public override bool ReportsSendFailure
    {
      get
      {
        // Data packets, bare packet types and non-request messages report send failures; a channel
        // request does so only when it asked for a reply.
        ChannelMessage message = _message;

        if (message == null)
          return true;

        ChannelRequest request = message as ChannelRequest;

        if (request == null)
          return true;

        return request.WantReply;
      }
    }
  }

  private enum ChannelMode : int
  {
    Inactive = 0,
    Active = 1,
  }
}

/// <summary>
/// Builds, for each channel, a graph of named data-flow blocks that takes TLS records from a
/// lower-layer channel through decryption and validation. The records are then sorted into
/// handshake, alert, change-cipher-spec and application-data paths, whose output goes to the
/// channel's actor node. Outgoing requests pass through a record serializer to a send block. The
/// constructor creates the serializers, reader pools, deserializers and alert reader and writer
/// once, and every channel built by the instance shares them. BuildChannel creates the per-channel
/// blocks, links them and starts the channel last. DisposeAsync releases the shared resources,
/// after which BuildChannel throws.
/// </summary>
internal class TlsHandshakeLayer : IDataFlowFactory, System.IAsyncDisposable {
    /// <summary>
    /// These names are only assigned to block Name properties. Four error sinks share
    /// ErrorHandlerName and both downgrade guards share DowngradeTlsName, so a name does not
    /// identify a single block.
    /// </summary>
    private const string ErrorHandlerName = "Error_Handler";
    private const string ReceiveChannelName = "Receive_Channel";
    private const string ReceiveProxyName = "Receive_proxy";
    private const string SendChannelName = "Send_Channel";
    private const string RecordSerializerName = "Record_Serializer";
    private const string RecordDeserializerName = "Record_Deserializer";
    private const string RecordFragmentName = "Record_Fragment";
    private const string AlertToChannelMessageName = "AlertData2ChannelMessage";
    private const string AppDataToChannelMessageName = "AppData2ChannelMessage";
    private const string HandshakeFragmentName = "Handshake_Fragment";
    private const string HandshakeDeserializerName = "Handshake_Deserializer";
    private const string ProcessHandshakeMessageName = "Process_Handshake_Message";
    private const string HandshakeToChannelMessageName = "Handshake2ChannelMessage";
    private const string SendHandshakeMessageName = "Send_Handshake_Message";
    private const string ValidateFullRecordName = "Validate_Full_Record";
    private const string ValidateRecordFragmentName = "Validate_Record_Fragment";
    private const string AlertDeserializerName = "Alert_Deserializer";
    private const string ChangeCipherSpecName = "ChangeCipherSpecNode (Compatibility layer)";
    private const string LoggerName = "Logger";
    private const string DowngradeTlsName = "DowngradeTls";
    private const string InitProcessRecordFragmentName = "ReceiveProxy-InitProcessRecordFragment";
    /// <summary>
    /// The alert reader and writer are created once and handed to the blocks of every channel this
    /// instance builds.
    /// </summary>
    private readonly AlertReader alertReader;
    private readonly AlertWriter alertWriter;
    /// <summary>
    /// Opens the client or server handshake state for each channel and is also passed to the
    /// transition handler. ReleaseResources disposes it, which affects every channel built by this
    /// instance.
    /// </summary>
    private readonly ConnectionContext connectionStateFactory;
    private readonly IMessageDeserializer messageDeserializer;
    private readonly RecordDeserializer recordDeserializer;
    private readonly RecordSerializer recordSerializer;
    private bool disposed;
    private readonly ExtensionComparerBase extensionComparer;
    /// <summary>
    /// Two separate pools are kept: this one is owned by the record deserializer, and
    /// messageReaderPool is shared by the handshake message readers.
    /// </summary>
    private readonly BigEndianReaderPool recordReaderPool;
    private readonly BigEndianReaderPool messageReaderPool;
    /// <summary>
    /// A static cached delegate, so each per-channel connection pool reuses one factory instance
    /// instead of allocating a new delegate per call.
    /// </summary>
    private static readonly System.Func<DataFlowConnection> connectionFactory = new System.Func<DataFlowConnection>(DataFlowConnection.CreateForPool);
    /// <summary>
    /// A single static instance built at type initialization and returned by Default. If it is
    /// disposed, every later BuildChannel call on Default throws.
    /// </summary>
    private static readonly IDataFlowFactory defaultInstance = new TlsHandshakeLayer(new StateMachine());
    /// <summary>
    /// Throws ArgumentNullException for a null context before anything is allocated. Each reader
    /// pool is created before the deserializer that receives it.
    /// </summary>
    public TlsHandshakeLayer(ConnectionContext handshakeConnectionStateFactory) {
        if ((handshakeConnectionStateFactory == null ? 0 : 1) == 0)
            throw new System.ArgumentNullException("handshakeConnectionStateFactory");
        recordSerializer = new RecordSerializer(new RandomSource());
        recordReaderPool = CreateReaderPool();
        recordDeserializer = new RecordDeserializer(recordReaderPool);
        connectionStateFactory = handshakeConnectionStateFactory;
        messageReaderPool = CreateReaderPool();
        messageDeserializer = CreateMessageDeserializer(messageReaderPool);
        alertReader = new AlertReader();
        alertWriter = new AlertWriter();
        // The transition rules reject any state change that the handshake does not allow.
        extensionComparer = new StateTransitionRules();
    }
    public static IDataFlowFactory Default {
        get => defaultInstance;
    }
    /// <summary>
    /// The disposed flag is set only after ReleaseResources completes, so if ReleaseResources
    /// throws, the instance still counts as not disposed.
    /// </summary>
    public async System.Threading.Tasks.ValueTask DisposeAsync() {
        await ReleaseResources().ConfigureAwait(false);
        disposed = true;
    }
    /// <summary>
    /// Overrides can release extra resources. The base version releases synchronously and returns
    /// an already completed task.
    /// </summary>
    protected virtual System.Threading.Tasks.Task ReleaseResources() {
        recordSerializer.Dispose();
        recordReaderPool.Dispose();
        messageReaderPool.Dispose();
        connectionStateFactory.Dispose();
        return CompletedTasks.Completed;
    }
    /// <summary>
    /// Called at the start of BuildChannel, so no blocks are created on a disposed instance.
    /// </summary>
    protected void ThrowIfDisposed() {
        if (disposed)
            ThrowHelper.ThrowDisposed(GetType());
    }
    /// <summary>
    /// Validates arguments, creates the blocks, wires the receive, handshake, alert and send paths,
    /// and returns a session that wraps the channel and the handshake node. The options argument is
    /// not null-checked here.
    /// </summary>
    public ChannelSession BuildChannel(ChannelBase lowerLayerChannel, int channelId, ILogSink log, ChannelSettings channelSettings) {
        ThrowIfDisposed();
        if ((lowerLayerChannel == null ? 0 : 1) == 0)
            throw new System.ArgumentNullException("lowerLayerChannel");
        if ((log == null ? 0 : 1) == 0)
            throw new System.ArgumentNullException("log");
        if ((channelSettings == null ? 0 : 1) == 0)
            throw new System.ArgumentNullException("channelSettings");
        // Each channel gets its own pool of connection objects. Each rented connection is handed
        // the pool so it can be returned to it later.
        DelegatePool<DataFlowConnection> pool = new DelegatePool<DataFlowConnection>(5, connectionFactory);
        System.Func<DataRequestBase, CallOptions> createConnection = request => {
            DataFlowConnection connection = pool.Rent();
            // Write and Flush requests are initialized with 2 and every other request kind with 1.
            // For example, a Read request gets 1.
            connection.Initialize(channelId, "TLS 1.3", request, false, log,
                request.RequestType == DataRequestKind.Write || request.RequestType == DataRequestKind.Flush ? 2 : 1, pool);
            return connection;
        };
        DataFlowBlock<object, Unit> logger = LoggingBlocks.CreateLogger<object>(LogWriterFactory.CreateLogWriter(log), Defaults2.Standard);
        logger.Name = LoggerName;
        // Only AlertLevel.Client starts a client handshake; any other side value starts a server
        // handshake.
        ConnectionState connectionState = channelSettings.Side == AlertLevel.Client
            ? connectionStateFactory.BeginHandshake(channelId, channelSettings.Options, log)
            : connectionStateFactory.BeginServerHandshake(channelId, channelSettings.Options, log);
        // The source block that pulls records from the lower-layer channel. CanContinueReceive
        // decides from each result whether another receive is issued.
        DataFlowBlock<AsyncResult<BufferedFlight>, AsyncResult<Segment<byte>>> receiveChannel = DataFlowBlocks.CreateSourceBlock<BufferedFlight, Segment<byte>, RecordReceiver.RecordRequest>(
            RecordReceiver.CreateReceiver(lowerLayerChannel), new System.Func<AsyncResult<BufferedFlight>, CallOptions, bool>(RecordReceiver.CanContinueReceive));
        receiveChannel.Name = ReceiveChannelName;
        // Selects the payload only from flights that HasZeroSequenceNumber accepts. Like
        // receiveChannel, it feeds the record deserializer.
        DataFlowBlock<AsyncResult<BufferedFlight>, AsyncResult<Segment<byte>>> initProcessRecordFragment = DataFlowBlocks.CreateSelectBlock<BufferedFlight, Segment<byte>>(
            ResponseFilters.GetPayloadSelector(), new System.Func<AsyncResult<BufferedFlight>, CallOptions, bool>(ResponseFilters.HasZeroSequenceNumber));
        initProcessRecordFragment.Name = InitProcessRecordFragmentName;
        // Passes every flight through unchanged (identity selector, accept-all filter). It is the
        // receive entry given to the channel configuration and fans out to both receive sources.
        DataFlowBlock<AsyncResult<BufferedFlight>, AsyncResult<BufferedFlight>> receiveProxy = DataFlowBlocks.CreateFilterBlock<BufferedFlight, BufferedFlight>(
            ResponseFilters.GetIdentityFunc(), DefaultFilters.FilterDefaults<AsyncResult<BufferedFlight>>.AcceptAll, Defaults2.Standard);
        receiveProxy.Name = ReceiveProxyName;
        DataFlowBlock<AsyncResult<SendRequest>, AsyncResult<IVisitable>> sendChannel = DataFlowBlocks.CreateSendBlock<SendRequest, IVisitable>(SendHandlers.CreateSendHandler(lowerLayerChannel, log));
        sendChannel.Name = SendChannelName;
        DataFlowBlock<AsyncResult<SendRequest>, AsyncResult<SendRequest>> recordSerializerBlock = DataFlowBlocks.CreateSerializerBlock<SendRequest, SendRequest>(
            RecordSending.CreateSerializer(recordSerializer, channelSettings, log), Defaults2.Standard);
        recordSerializerBlock.Name = RecordSerializerName;
        DataFlowBlock<AsyncResult<Segment<byte>>, AsyncResult<DeserializeRecordResult>> recordDeserializerBlock = DataFlowBlocks.CreateTransformBlock<Segment<byte>, DeserializeRecordResult, RecordDecryption.DecryptionState>(
            RecordDecryption.CreateDecryptor(recordDeserializer, log));
        recordDeserializerBlock.Name = RecordDeserializerName;
        DataFlowBlock<AsyncResult<DeserializeRecordResult>, AsyncResult<BufferedFlight>> recordFragment = DataFlowBlocks.CreateFilteredTransformBlock<DeserializeRecordResult, BufferedFlight, Unit>(
            TlsAlertFilters.GetSessionHandler(), new System.Func<AsyncResult<DeserializeRecordResult>, CallOptions, bool>(TlsAlertFilters.MatchesAlertFilter));
        recordFragment.Name = RecordFragmentName;
        // The channel, the error handler and a validator need these values before they exist, so
        // the lambdas capture the variables. handshake is assigned at the CreateHandshakeNode call
        // and completion at the WhenAll call; a lambda invoked before then would see null.
        System.Threading.Tasks.Task completion = null;
        HandshakeNode handshake = null;
        // Resolves handshake only when it is used, which lets the error handler be built before
        // the handshake node.
        DataFlowBlock<AsyncResult<StateTransition>, Unit> handshakeProxy = DataFlowSinks.CreateDeferred<AsyncResult<StateTransition>, Unit>(() => handshake);
        // Partially applies CreateErrorHandler to the deferred handshake proxy, so channel errors
        // are passed to the handshake node as state-transition results.
        System.Func<ErrorFactory, CallOptions, System.Threading.Tasks.Task> errorHandler = Rebex.Utils.Functional.FuncUtils.Apply<Hook<AsyncResult<StateTransition>>, System.Func<ErrorFactory, CallOptions, System.Threading.Tasks.Task>>(
            CreateErrorHandler(log), handshakeProxy);
        // The configuration uses receiveProxy as the inbound entry and recordSerializerBlock as
        // the outbound entry. Completion is read through a delegate because the task is not yet
        // built.
        TlsDataFlowChannel channel = DataFlowBlocks.CreateChannel(new ChannelConfiguration(channelId, receiveProxy, recordSerializerBlock, logger, () => completion, createConnection, errorHandler, channelSettings, log));
        DataFlowBlock<AsyncResult<HandshakeMessage>, AsyncResult<StateTransition>> processHandshakeMessage = DataFlowBlocks.CreateStateTransitionBlock<HandshakeMessage, StateTransition, ConnectionState>(
            HandshakeStateMachine.CreateTransitionHandler(connectionState, connectionStateFactory, extensionComparer), new System.Func<AsyncResult<HandshakeMessage>, CallOptions, bool>(HandshakeStateMachine.HasAllowedMessage));
        processHandshakeMessage.Name = ProcessHandshakeMessageName;
        // Fills a missing SessionInfo with an EmptySessionInfo so that GetValue on the next call
        // has a value. This writes into the caller's options object.
        if ((channelSettings.Options.SessionInfo.HasValue ? 0 : 1) != 0)
            channelSettings.Options.SessionInfo = MaybeFactory.Some<TlsConnectionInfo>(new EmptySessionInfo());
        // Once handshake is assigned here, handshakeProxy and the HandshakeTask lambda of
        // validateFullRecord resolve to this node.
        handshake = DataFlowBlocks.CreateHandshakeNode(channel, processHandshakeMessage, channelSettings.Side, channelSettings.Options.SessionInfo.GetValue());
        DataFlowBlock<AsyncResult<Alert>, AsyncResult<IVisitable>> alertToChannelMessage = DataFlowBlocks.CreateTransformBlock<Alert, IVisitable, Unit>(ChannelMessageConverters.CreateAlertConverter());
        alertToChannelMessage.Name = AlertToChannelMessageName;
        // Builds an alert block that IsAlertRecord gates and that reads alerts with the shared
        // alertReader.
        DataFlowBlock<AsyncResult<DeserializeRecordResult>, AsyncResult<Alert>> alertDeserializer = DataFlowBlocks.CreateAlertBlock<DeserializeRecordResult, Alert>(
            AlertDeserialization.CreateAlertDeserializer(alertReader, log), new System.Func<AsyncResult<DeserializeRecordResult>, CallOptions, bool>(AlertDeserialization.IsAlertRecord));
        alertDeserializer.Name = AlertDeserializerName;
        DataFlowBlock<AsyncResult<DeserializeRecordResult>, AsyncResult<IVisitable>> appDataToChannelMessage = DataFlowBlocks.CreateFilteredTransformBlock<DeserializeRecordResult, IVisitable, Unit>(
            ChannelMessageConverters.CreateApplicationDataConverter(), new System.Func<AsyncResult<DeserializeRecordResult>, CallOptions, bool>(ChannelMessageConverters.IsApplicationData));
        appDataToChannelMessage.Name = AppDataToChannelMessageName;
        DataFlowBlock<AsyncResult<HandshakeMessage>, AsyncResult<BufferedFlight>> handshakeFragment = DataFlowBlocks.CreateFilteredTransformBlock<HandshakeMessage, BufferedFlight, Unit>(
            TlsAlertFilters.GetCloseHandler(), new System.Func<AsyncResult<HandshakeMessage>, CallOptions, bool>(TlsAlertFilters.HasFatalAlert));
        handshakeFragment.Name = HandshakeFragmentName;
        DataFlowBlock<AsyncResult<DeserializeRecordResult>, AsyncResult<HandshakeMessage>> handshakeDeserializer = DataFlowBlocks.CreateFilteredTransformBlock<DeserializeRecordResult, HandshakeMessage, ParseResult<HandshakeMessage>>(
            HandshakeFlow.CreateHandshakeReader(messageDeserializer, log), new System.Func<AsyncResult<DeserializeRecordResult>, CallOptions, bool>(HandshakeFlow.HasHandshakeRecord));
        handshakeDeserializer.Name = HandshakeDeserializerName;
        // Pumps state transitions out through the channel; its output goes to
        // transitionErrorHandler.
        DataFlowBlock<AsyncResult<StateTransition>, AsyncResult<StateTransition>> sendHandshakeMessage = DataFlowBlocks.CreatePumpBlock<StateTransition, StateTransition, DataFlowPump.DataFlowState>(DataFlowPump.CreateDataFlowHandler(channel));
        sendHandshakeMessage.Name = SendHandshakeMessageName;
        DataFlowBlock<AsyncResult<StateTransition>, AsyncResult<IVisitable>> handshakeToChannelMessage = DataFlowBlocks.CreateTransformBlock<StateTransition, IVisitable, Unit>(ChannelMessageConverters.CreateHandshakeConverter());
        handshakeToChannelMessage.Name = HandshakeToChannelMessageName;
        // The validator reads HandshakeTask lazily, so records can be checked against the
        // handshake's progress even though the node was created after the lambda.
        DataFlowBlock<AsyncResult<DeserializeRecordResult>, AsyncResult<DeserializeRecordResult>> validateFullRecord = DataFlowBlocks.CreateGuardBlock<DeserializeRecordResult, DeserializeRecordResult, DeserializeRecordResult>(
            RecordValidators.CreateHandshakeValidator(() => handshake.HandshakeTask), new System.Func<AsyncResult<DeserializeRecordResult>, CallOptions, bool>(RecordValidators.MatchesHandshakeRecord));
        validateFullRecord.Name = ValidateFullRecordName;
        DataFlowBlock<AsyncResult<DeserializeRecordResult>, AsyncResult<DeserializeRecordResult>> validateRecordFragment = DataFlowBlocks.CreateProcessingBlock<DeserializeRecordResult, DeserializeRecordResult>(
            RecordValidators.GetRecordProcessor(), new System.Func<AsyncResult<DeserializeRecordResult>, CallOptions, bool>(RecordValidators.MatchesApplicationData));
        validateRecordFragment.Name = ValidateRecordFragmentName;
        // The alert and transition sinks share the channel, the error handler and the alert
        // writer. They differ only in the item type they handle.
        DataFlowBlock<AsyncResult<Alert>, AsyncResult<Alert>> alertErrorHandler = DataFlowSinks.CreateSink<AsyncResult<Alert>, AsyncResult<Alert>, Unit>(
            TlsConnectionHelper.CreateChannelHandler<Alert>(channel, errorHandler, alertWriter, log), Defaults2.Sink);
        alertErrorHandler.Name = ErrorHandlerName;
        DataFlowBlock<AsyncResult<StateTransition>, AsyncResult<StateTransition>> transitionErrorHandler = DataFlowSinks.CreateSink<AsyncResult<StateTransition>, AsyncResult<StateTransition>, Unit>(
            TlsConnectionHelper.CreateChannelHandler<StateTransition>(channel, errorHandler, alertWriter, log), Defaults2.Sink);
        transitionErrorHandler.Name = ErrorHandlerName;
        // The filter accepts only results marked IsEnd, so other records are left to the other
        // targets of the validators.
        DataFlowBlock<AsyncResult<DeserializeRecordResult>, AsyncResult<DeserializeRecordResult>> recordErrorHandler = DataFlowSinks.CreateFilteredSink<AsyncResult<DeserializeRecordResult>, AsyncResult<DeserializeRecordResult>, Unit>(
            TlsConnectionHelper.CreateChannelHandler<DeserializeRecordResult>(channel, errorHandler, alertWriter, log), Defaults2.Sink, (record, options) => record.IsEnd);
        recordErrorHandler.Name = ErrorHandlerName;
        // Uses the same IsEnd filter for messages coming from the send block.
        DataFlowBlock<AsyncResult<IVisitable>, AsyncResult<IVisitable>> messageErrorHandler = DataFlowSinks.CreateFilteredSink<AsyncResult<IVisitable>, AsyncResult<IVisitable>, Unit>(
            TlsConnectionHelper.CreateChannelHandler<IVisitable>(channel, errorHandler, alertWriter, log), Defaults2.Sink, (message, options) => message.IsEnd);
        messageErrorHandler.Name = ErrorHandlerName;
        // Change-cipher-spec records produce bytes that are linked back into the record
        // deserializer, which forms a loop in the receive path.
        DataFlowBlock<AsyncResult<DeserializeRecordResult>, AsyncResult<Segment<byte>>> changeCipherSpec = DataFlowBlocks.CreateProcessingBlock<DeserializeRecordResult, Segment<byte>>(
            ChangeCipherSpecHandlers.CreateChangeCipherSpecHandler(log), new System.Func<AsyncResult<DeserializeRecordResult>, CallOptions, bool>(ChangeCipherSpecHandlers.IsChangeCipherSpec));
        changeCipherSpec.Name = ChangeCipherSpecName;
        // One state per channel, shared by the request and response guards, so the response guard
        // acts on what the request guard recorded for the same side.
        HandshakeState handshakeState = HandshakeState.Create(channelSettings.Side);
        // The request guard reuses HasAllowedMessage as its filter; the response guard accepts
        // everything.
        DataFlowBlock<AsyncResult<HandshakeMessage>, AsyncResult<HandshakeMessage>> downgradeRequest = DataFlowBlocks.CreateGuardBlock<HandshakeMessage, HandshakeMessage, Unit>(
            HandshakeFlow2.CreateRequestHandler(handshakeState), new System.Func<AsyncResult<HandshakeMessage>, CallOptions, bool>(HandshakeStateMachine.HasAllowedMessage));
        DataFlowBlock<AsyncResult<StateTransition>, AsyncResult<StateTransition>> downgradeResponse = DataFlowBlocks.CreateGuardBlock<StateTransition, StateTransition, Unit>(
            HandshakeFlow2.CreateResponseHandler(handshakeState), DefaultFilters.FilterDefaults<AsyncResult<StateTransition>>.AcceptAll);
        downgradeRequest.Name = DowngradeTlsName;
        downgradeResponse.Name = DowngradeTlsName;
        // Sent results go both to the channel's actor node and to the message error sink.
        sendChannel.Link(channel.ActorNodeView);
        sendChannel.Link(messageErrorHandler);
        // The channel's completion delegate returns this task. It finishes when all seven of these
        // blocks finish; the other blocks are not part of it.
        completion = CompletedTasks.WhenAll(new System.Threading.Tasks.Task[]{
            handshake.Completion,
            alertToChannelMessage.Completion,
            appDataToChannelMessage.Completion,
            handshakeToChannelMessage.Completion,
            sendChannel.Completion,
            messageErrorHandler.Completion,
            logger.Completion,
        });
        // Receive path: every flight is offered both to the lower-layer receiver and to the
        // zero-sequence payload selector, and both then feed decryption.
        receiveProxy.Link(receiveChannel);
        receiveProxy.Link(initProcessRecordFragment);
        initProcessRecordFragment.Link(recordDeserializerBlock);
        receiveChannel.Link(recordDeserializerBlock);
        // Each decrypted record is offered to both validators, whose predicates decide which one
        // handles it.
        recordDeserializerBlock.Link(validateFullRecord);
        recordDeserializerBlock.Link(validateRecordFragment);
        // The six targets are gated by their own predicates (application data, handshake record,
        // IsEnd, alert record, change cipher spec, alert filter), and these predicates decide
        // where a full record goes.
        validateFullRecord.Link(appDataToChannelMessage);
        validateFullRecord.Link(handshakeDeserializer);
        validateFullRecord.Link(recordErrorHandler);
        validateFullRecord.Link(alertDeserializer);
        validateFullRecord.Link(changeCipherSpec);
        validateFullRecord.Link(recordFragment);
        // The same targets as for full records, except application data, which has no direct link
        // from this validator.
        validateRecordFragment.Link(recordFragment);
        validateRecordFragment.Link(handshakeDeserializer);
        validateRecordFragment.Link(recordErrorHandler);
        validateRecordFragment.Link(alertDeserializer);
        validateRecordFragment.Link(changeCipherSpec);
        changeCipherSpec.Link(recordDeserializerBlock);
        // End-marked records pass from the record error sink on to the application-data converter.
        recordErrorHandler.Link(appDataToChannelMessage);
        // Reassembly loops back to the lower-layer receiver, so another record is read after a
        // fragment.
        recordFragment.Link(receiveChannel);
        // Handshake path: deserialized messages go to the fragment handler or, through the
        // downgrade request guard, to the state machine.
        handshakeDeserializer.Link(handshakeFragment);
        handshakeDeserializer.Link(downgradeRequest);
        downgradeRequest.Link(processHandshakeMessage);
        // Fragment output feeds both receive sources, like receiveProxy does.
        handshakeFragment.Link(initProcessRecordFragment);
        handshakeFragment.Link(receiveChannel);
        // The transitions the state machine produces pass the downgrade response guard before they
        // are pumped out.
        processHandshakeMessage.Link(downgradeResponse);
        downgradeResponse.Link(sendHandshakeMessage);
        // Transitions that pass the error sink reach both the channel message converter and the
        // handshake node.
        transitionErrorHandler.Link(handshakeToChannelMessage);
        transitionErrorHandler.Link(handshake);
        sendHandshakeMessage.Link(transitionErrorHandler);
        alertDeserializer.Link(alertErrorHandler);
        alertErrorHandler.Link(alertToChannelMessage);
        handshakeToChannelMessage.Link(channel.ActorNodeView);
        appDataToChannelMessage.Link(channel.ActorNodeView);
        alertToChannelMessage.Link(channel.ActorNodeView);
        // Outbound path: serialized records go to the send block, which was linked above.
        recordSerializerBlock.Link(sendChannel);
        messageErrorHandler.Link(channel.ActorNodeView);
        // The channel is passed for two constructor parameters, together with the handshake node.
        ChannelSession session = new ChannelSession(channel, channel, handshake);
        // The channel is started only after every link is in place. Starting earlier could let
        // messages flow into a partially linked graph.
        channel.StartNodes();
        return session;
    }
    /// <summary>
    /// Curried: given a hook, it returns an error callback that casts the error to a
    /// state-transition result and processes it through the hook. WithTaskExceptionGuard sends any
    /// exception from that processing to onError, which logs it at Verbose level and completes.
    /// </summary>
    private static System.Func<Hook<AsyncResult<StateTransition>>, System.Func<ErrorFactory, CallOptions, System.Threading.Tasks.Task>> CreateErrorHandler(ILogSink log) {
        System.Func<System.Exception, System.Threading.Tasks.Task> onError = null;
        return handler => (error, options) => {
            System.Func<System.Threading.Tasks.Task> process = () => handler.ProcessAsync((AsyncResult<StateTransition>)error, options);
            // onError is created on first use and then reused by every callback that comes from
            // this CreateErrorHandler call.
            if (onError == null) {
                onError = exception => {
                    LogHelper.Write(log, Rebex.LogLevel.Verbose, "TLS", "HandshakeController - Exception while handling error: {0}",
                        new object[]{
                            exception,
                        }
                    );
                    return CompletedTasks.Completed;
                };
            }
            return Rebex.Utils.Functional.FuncUtils.WithTaskExceptionGuard(process, onError);
        };
    }
    /// <summary>
    /// Builds a dispatcher that picks a reader by handshake type. One rules object and one reader
    /// pool are shared by the dispatcher and all ten readers, and the table is copied into a
    /// ConcurrentDictionary.
    /// </summary>
    private static IMessageDeserializer CreateMessageDeserializer(BigEndianReaderPool readerPool) {
        ExtensionRules2 rules = new ExtensionRules2();
        return new DispatchingDeserializer(
            new System.Collections.Concurrent.ConcurrentDictionary<HandshakeType, IMessageDeserializer>(
                new System.Collections.Generic.Dictionary<HandshakeType, IMessageDeserializer>() {
                    { HandshakeType.Certificate, new CertificateReader(rules, readerPool) },
                    { HandshakeType.CertificateRequest, new PskIdentityReader(rules, readerPool) },
                    { HandshakeType.CertificateVerify, new KeyShareEntryReader(rules, readerPool) },
                    { HandshakeType.ClientHello, new ServerHelloReader(rules, readerPool) },
                    { HandshakeType.ServerHello, new ServerHelloReader2(rules, readerPool) },
                    { HandshakeType.EncryptedExtensions, new ExtensionBlockDeserializer(rules, readerPool) },
                    { HandshakeType.EndOfEarlyData, new HeaderOnlyDeserializer(rules, readerPool) },
                    { HandshakeType.Finished, new OpaqueExtensionDeserializer(rules, readerPool) },
                    { HandshakeType.KeyUpdate, new ByteMessageDeserializer(rules, readerPool) },
                    { HandshakeType.NewSessionTicket, new HelloRetryRequestReader(rules, readerPool) },
                }),
            rules, readerPool);
    }
    /// <summary>
    /// Returns a new pool on each call, so the constructor's two calls give the record and message
    /// deserializers separate pools. ExtensionFlags2.IsFastPathEnabled chooses ReaderFactory;
    /// otherwise SafeReaderFactory is used.
    /// </summary>
    private static BigEndianReaderPool CreateReaderPool() {
        if (!ExtensionFlags2.IsFastPathEnabled)
            return new SafeReaderFactory();
        return new ReaderFactory();
    }
}

/*
 * Runs an InputChunk over buffered input on a thread-pool thread, one chunk at a time. QueueWrite
 * collects bytes until chunkSize is reached or a non-zero ReadFlags value arrives, then hands the
 * whole buffer to a worker. ReadOutput waits on the event until that worker finishes and then
 * drains the worker's output. A cycle from Empty to Prepared to Encrypted and back to Empty keeps
 * the caller and the worker off outputBuffer and encryptedData at the same time. Calls must
 * therefore alternate: after QueueWrite returns false, ReadOutput has to be called until
 * isEndOfData before the next QueueWrite.
 */
using System;
using System.IO;
using System.Threading;

using Rebex.Security.Cryptography;

/// <summary>
/// Chunked background transformer.
/// </summary>
class BackgroundTransformer {
	EnumStates state;

	readonly int chunkSize;
	readonly InputChunk encryptor;

	readonly MemoryStream outputBuffer;

	readonly ManualResetEvent encryptionCompleted;
	Exception error;

	byte[] encryptedData;
	int bytesFromEncryptorRead;
	int bytesEncrypted;

	public BackgroundTransformer(InputChunk encryptor, int chunkSize) {
		this.chunkSize = chunkSize;
		this.outputBuffer = new MemoryStream();
		this.encryptionCompleted = new ManualResetEvent(false);
		// This is the initial output capacity. For example, chunkSize 65536 gives 16384 bytes,
		// which is under the 32768-byte minimum, so the worker grows the array to 81920 before its
		// first output call.
		this.encryptedData = new byte[chunkSize / 4];
		this.encryptor = encryptor;
	}

	enum EnumStates { Empty, Prepared, Encrypted }

	/// <summary>
	/// Returns true while input is only being buffered, and false once a worker has been queued and
	/// its output must be read.
	/// </summary>
	public bool QueueWrite(byte[] inputBuffer, int inputOffset, int inputCount, ReadFlags steps) {
		var workItem = new WorkItem();
		workItem.owner = this;
		workItem.operation = steps;
		if (this.state != EnumStates.Empty)
			throw new InvalidOperationException("Invalid state.");

		this.outputBuffer.Write(inputBuffer, inputOffset, inputCount);

		if (workItem.operation == 0 && this.outputBuffer.Length < this.chunkSize)
			return true;

		state = EnumStates.Prepared;
		ThreadPoolHelper.QueueSafe(new WaitCallback(workItem.ThreadEntry));
		return false;
	}

	void TransformBlock2(ReadFlags steps) {
		try {
			byte[] dummy;
			var encryptor = this.encryptor;
			// GetBuffer exposes the underlying array, which can be longer than the written data,
			// so the count is taken from Length.
			var data = this.outputBuffer.GetBuffer();
			var offset = 0;
			var count = (int)this.outputBuffer.Length;
			encryptor.wwe(data, offset, count, steps);

			var source = this;
			source.bytesFromEncryptorRead = 0;
			bytesEncrypted = 0;

			// Output is pulled repeatedly while xeq stays pdc, and each pull is appended at
			// bytesEncrypted.
			while (encryptor.xeq == CompressionLevel.pdc) {
				var space = encryptedData.Length - bytesEncrypted;
				if (space < 32768) {	// aby se do toho vůbec vešlo
					dummy = new byte[encryptedData.Length + 65536];	// 64 KB
					encryptedData.CopyTo(dummy, 0);
					encryptedData = dummy;
					space = encryptedData.Length - bytesEncrypted;
				}

				bytesEncrypted += encryptor.wwf(encryptedData, bytesEncrypted, space);
			}

			encryptor.srj();
			outputBuffer.SetLength(0);
		} catch (Exception e) {
			error = e;
			return;
		} finally {
			// The event is signalled on success and on failure, so ReadOutput never waits forever
			// after an error.
			encryptionCompleted.Set();
		}
	}

	internal int ReadOutput(byte[] buffer, int offset, int count, out bool isEndOfData) {
		if (this.state == EnumStates.Prepared) {
			encryptionCompleted.WaitOne();	// počkej na výsledek
			// The event is reset here so that the next queued chunk waits for its own completion.
			encryptionCompleted.Reset();
			this.state = EnumStates.Encrypted;
		} else if (this.state != EnumStates.Encrypted)
			throw new InvalidOperationException("Invalid state.");

		if (error != null)
			throw error;

		count = Math.Min(count, this.bytesEncrypted - this.bytesFromEncryptorRead);

		Array.Copy(encryptedData, bytesFromEncryptorRead, buffer, offset, count);
		this.bytesFromEncryptorRead += count;

		// When all produced bytes have been handed out, the state returns to Empty, which lets
		// QueueWrite accept input again.
		if (this.bytesFromEncryptorRead == this.bytesEncrypted) {
			this.state = EnumStates.Empty;
			isEndOfData = true;
		} else
			isEndOfData = false;

		return count;
	}

	sealed class WorkItem {
		public BackgroundTransformer owner;
		public ReadFlags operation;

		internal void ThreadEntry(object state) {
			this.owner.TransformBlock2(this.operation == ReadFlags.xew ? (ReadFlags)3 : (ReadFlags)5);
		}
	}
}

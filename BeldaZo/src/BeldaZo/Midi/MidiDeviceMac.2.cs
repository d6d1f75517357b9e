/*
 * Connects one CoreMIDI input source and one output destination, picked by device index, through
 * ports made on a shared MidiClient, and turns incoming packets into short and long message
 * events. Open stores the indices, clears any earlier connection with Close, then runs Connect.
 * Connect creates the input port, hooks its handler, resolves and connects the source, then
 * creates the output port and resolves the destination. Both send methods use the output port and
 * endpoint directly, so they need Open to have succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using CoreMidi;

using Zalbevan;
using Zalbevan.Midi;
using static BeldaZo.Bluetooth.ZalbevanMidiDevicesMac;

namespace BeldaZo.Midi
{
	public class MidiDeviceMac : IMidiDevice
	{
		private readonly MidiClient _midiClient;

		private MidiPort _midiInPort;
		private MidiPort _midiOutPort;

		private MidiEndpoint _midiInEndPoint;
		private MidiEndpoint _midiOutEndPoint;

		/// <summary>
		/// Last indices given to Open; Connect looks devices up with CoreMidi.Midi.GetDevice.
		/// </summary>
		private Int32 _inDeviceIndex;
		private Int32 _outDeviceIndex;

		public event EventHandler<MidiDeviceEventArgs> ShortMessageReceived;
		public event EventHandler<MidiDeviceEventArgs> LongMessageReceived;

		private Boolean _isDisposed;

		public MidiDeviceMac(MidiClient client) => this._midiClient = client;

		public void Open(Int32 inDeviceIndex, Int32 outDeviceIndex)
		{
			this._inDeviceIndex = inDeviceIndex;
			this._outDeviceIndex = outDeviceIndex;

			// Close runs first so a second Open drops the earlier ports and unhooks the old input
			// handler; otherwise the replaced input port would keep raising events.
			this.Close();

			this.Connect(this._inDeviceIndex, this._outDeviceIndex);
		}

		public void Close()
		{
			// Each step is null-guarded, so Close also works on a device that was never opened or
			// only half opened.
			if (this._midiInEndPoint != null)
			{
				this._midiInPort?.Disconnect(this._midiInEndPoint);
			}

			if (this._midiInPort != null)
			{
				this._midiInPort.MessageReceived -= this.PortIn_MessageReceived;
			}
			this._midiInPort = null;

			if (this._midiOutEndPoint != null)
			{
				this._midiOutPort?.Disconnect(this._midiOutEndPoint);
			}

			this._midiInEndPoint = null;
			this._midiOutEndPoint = null;

			this._midiOutPort = null;
		}

		/// <summary>
		/// Throws at the first failing step and leaves anything already assigned in the fields
		/// until the next Close. Only the input side calls ConnectPortToEndPoint; output goes
		/// straight to the destination through MidiPort.Send.
		/// </summary>
		private void Connect(Int32 inDeviceIndex, Int32 outDeviceIndex)
		{
			// Connect port In
			if (!CreateMidiPort(this._midiClient, MidiPortType.INPUT, out this._midiInPort))
			{
				throw new Exception("Failed to create MIDI input port");
			}

			// The handler is attached before the endpoint lookup, so it stays subscribed even if
			// that lookup throws.
			this._midiInPort.MessageReceived += this.PortIn_MessageReceived;

			if (!GetEndPoint(MidiPortType.INPUT, CoreMidi.Midi.GetDevice(inDeviceIndex), out this._midiInEndPoint, out var error))
			{
				throw new Exception("Failed to connect to MidiInEndPoint: " + error);
			}

			if (!ConnectPortToEndPoint(this._midiInPort, this._midiInEndPoint, out error))
			{
				throw new Exception("Failed to connect port to endpoint: " + error);
			}

			// Connect port Out
			if (!CreateMidiPort(this._midiClient, MidiPortType.OUTPUT, out this._midiOutPort))
			{
				throw new Exception("Failed to create MIDI output port" + error);
			}

			if (!GetEndPoint(MidiPortType.OUTPUT, CoreMidi.Midi.GetDevice(outDeviceIndex), out this._midiOutEndPoint, out error))
			{
				throw new Exception("Failed to connect to MidiOutEndPoint: " + error);
			}
		}

		/// <summary>
		/// Each packet is copied from native memory and read two bytes at a time. For example,
		/// bytes 0x90 0x3C 0x80 0x3C 0x7F give short messages [0x90 0x3C] and [0x80 0x3C], and the
		/// lone 0x7F logs a partial-message warning. A pair starting with 0xb0 ends the packet: if
		/// the packet's last byte is 0x4, the whole packet is raised as one long message, and any
		/// other last byte is only logged.
		/// </summary>
		private void PortIn_MessageReceived(Object sender, MidiPacketsEventArgs e)
		{
			foreach (var packet in e.Packets)
			{
				var length = packet.Length;
				var bytes = new Byte[length];
				Marshal.Copy(packet.Bytes, bytes, 0, length);

				for (var i = 0; i < length; i += 2)
				{
					if (length - i < 2)
					{
						Tracer.Warning("MIDI: Partial message received");
						break;
					}

					if (bytes[i] == 0xb0)
					{
						if (bytes[length - 1] == 0x4)
						{
							this.LongMessageReceived?.Invoke(this, new MidiDeviceEventArgs(bytes));
							break;
						}
						else
						{
							Tracer.Warning($"MIDI: [{bytes[length - 1]}]:");
							break;
						}
					}

					var messageBytes = bytes.SubArray(i, 2);

					this.ShortMessageReceived?.Invoke(this, new MidiDeviceEventArgs(messageBytes));
					// Pauses one millisecond on the callback thread after each short message, so
					// messages from one packet reach handlers at least that far apart.
					Thread.Sleep(1);
				}
			}
		}

		public void SendShortMessage(Byte[] data)
		{
			// Timestamp 0 asks CoreMIDI to send at once; only bytes 0 and 1 of data are used, so
			// data needs at least two bytes.
			var outPacket = new MidiPacket(0, data, 0, 2);
			var packets = new MidiPacket[] { outPacket };

			var error = this._midiOutPort.Send(this._midiOutEndPoint, packets);
			if (error != MidiError.Ok)
			{
				throw new Exception("Failed to send short message to MidiInEndPoint: " + error.ToString());
			}
		}

		public void SendLongMessage(Byte[] data)
		{
			// The whole array goes out in one packet, unlike SendShortMessage.
			var outPacket = new MidiPacket(0, data);
			var packets = new MidiPacket[] { outPacket };

			var error = this._midiOutPort.Send(this._midiOutEndPoint, packets);
			if (error != MidiError.Ok)
			{
				throw new Exception("Failed to send long message to MidiInEndPoint: " + error.ToString());
			}
		}

		protected virtual void Dispose(Boolean disposing)
		{
			// After the first call, later calls do nothing.
			if (this._isDisposed)
			{
				return;
			}
			if (disposing)
			{
				this.Close();

				this._midiInPort?.Dispose();
				this._midiOutPort?.Dispose();

				this._midiInEndPoint?.Dispose();
				this._midiOutEndPoint?.Dispose();
			}
			this._isDisposed = true;
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		#region Private Methods

		/// <summary>
		/// Returns false when the client returns no port or type is neither INPUT nor OUTPUT.
		/// </summary>
		private Boolean CreateMidiPort(MidiClient client, MidiPortType type, out MidiPort port)
		{
			port = null;
			switch (type)
			{
				case MidiPortType.INPUT:
					port = client.CreateInputPort("PortIn");
					break;

				case MidiPortType.OUTPUT:
					port = client.CreateOutputPort("PortOut");
					break;
			}
			return port != null;
		}

		/// <summary>
		/// Only entity 0 and its source 0 or destination 0 are checked, so other entities or
		/// endpoints on the device are never reached. The name value becomes the text in Connect's
		/// exceptions: empty for a missing device, a fixed label on success, and a failure message
		/// when the endpoint is missing.
		/// </summary>
		private Boolean GetEndPoint(MidiPortType type, MidiDevice device, out MidiEndpoint endPoint, out String name)
		{
			endPoint = null;
			if (device == null)
			{
				name = "";
				return false;
			}
			name = "MIDI [id=0x1, P=0]";
			// Assume One Entity per device
			var entity = device?.GetEntity(0);
			var source = entity?.GetSource(0);
			var destination = entity?.GetDestination(0);
			switch (type)
			{
				case MidiPortType.INPUT:
					endPoint = source;
					break;

				case MidiPortType.OUTPUT:
					endPoint = destination;
					break;
			}
			if (endPoint == null)
			{
				name = "Failed to get endpoint";
				return false;
			}
			return true;
		}

		private Boolean ConnectPortToEndPoint(MidiPort port, MidiEndpoint endPoint, out String name)
		{
			// ConnectSource routes the source's data to this port's MessageReceived; on failure
			// name holds the MidiError text.
			var error = port.ConnectSource(endPoint);
			if (error != MidiError.Ok)
			{
				name = error.ToString();
				return false;
			}

			name = "";
			return true;
		}

		#endregion
	}
}

/*
 * Sends settings requests to the OpenComm2HSD headset and turns its replies into cached property
 * values. Each supported request builds a DataFrame with a command code and an optional one-byte
 * payload, wraps the bytes from GetWriteData in a TaskProtocolData, subscribes a reply handler to
 * its ResponseReceivedEvent and enqueues it on Proxy.writeQueue. Requests return at once, so
 * callers read cached properties that the handlers fill in later. Set requests keep the requested
 * value in a private field, and the handler copies it to the public property only when the reply's
 * first payload byte is 0. ReadData polls the proxy for a reply with a given command.
 */
using HidSharp;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Enum;
using Lordario.Protocal.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Lordario.Protocal.Headset
{
	public partial class OpenComm2HSD : IHeadset
	{
		/// <summary>
		/// Returns true whether or not Proxy exists and whatever the headset answers; Language
		/// changes only later, in SetLanguageEvent.
		/// </summary>
		public override bool SetLanguage(EnumHeadsetLanguage language)
		{
			bool result = true;
			if (this.Proxy != null)
			{
				// Stored before the task is queued, because SetLanguageEvent reads _setLang when
				// the reply arrives.
				this._setLang = language;
				byte[] writeBuff = new byte[]
				{
					(byte)language
				};
				DataFrame dataFrame = new DataFrame(0xFF, 0x01, 0x00, 0x00, 0x0A, 0x7008, writeBuff);
				TaskProtocolData taskProtocolData = new TaskProtocolData(this.GetWriteData(dataFrame));
				taskProtocolData.ResponseReceivedEvent += this.SetLanguageEvent;
				this.Proxy.writeQueue.Enqueue(taskProtocolData);
			}
			return result;
		}

		/// <summary>
		/// Returns the cached EQ straight away, so the value reflects the previous reply; the
		/// queued request refreshes EQ only when GetEQEvent runs.
		/// </summary>
		public override EnumHeadsetEQ GetEQ()
		{
			if (this.Proxy != null)
			{
				DataFrame dataFrame = new DataFrame(0xFF, 0x01, 0x00, 0x00, 0x0A, 0x7009, null);
				TaskProtocolData taskProtocolData = new TaskProtocolData(this.GetWriteData(dataFrame));
				taskProtocolData.ResponseReceivedEvent += this.GetEQEvent;
				this.Proxy.writeQueue.Enqueue(taskProtocolData);
			}
			return this.EQ;
		}

		public override bool SetEQ(EnumHeadsetEQ eq)
		{
			bool result = true;
			if (this.Proxy != null)
			{
				// The wire value is the enum value minus one, so a member with value 1 is sent as
				// 0; GetEQEvent adds the one back.
				byte[] writeBuff = new byte[]
				{
					(byte)((int)eq - 1)
				};
				DataFrame dataFrame = new DataFrame(0xFF, 0x01, 0x00, 0x00, 0x0A, 0x700A, writeBuff);
				TaskProtocolData taskProtocolData = new TaskProtocolData(this.GetWriteData(dataFrame));
				taskProtocolData.ResponseReceivedEvent += this.SetEQEvent;
				// Set before Enqueue so that SetEQEvent cannot run before _setEQ holds the
				// requested value.
				this._setEQ = eq;
				this.Proxy.writeQueue.Enqueue(taskProtocolData);
			}
			return result;
		}

		/// <summary>
		/// This member and the ones after it, up to PlayPromptSound, return fixed values and send
		/// nothing to the device.
		/// </summary>
		public override EnumHeadsetSoundType GetSoundType()
		{
			return EnumHeadsetSoundType.UNKNOWN;
		}

		public override bool SetSoundType(EnumHeadsetSoundType soundType)
		{
			return false;
		}

		public override EnumHeadsetSoundVolume GetSoundVolume()
		{
			return EnumHeadsetSoundVolume.UNKNOWN;
		}

		public override bool SetSoundVolume(EnumHeadsetSoundVolume soundVolume)
		{
			return false;
		}

		public override bool GetKeyToneStatus()
		{
			return false;
		}

		public override bool SetKeyToneStatus(bool isOpen)
		{
			return false;
		}

		public override bool GetBusyLightStatus()
		{
			return false;
		}

		public override bool SetBusyLightStatus(bool isOpen)
		{
			return false;
		}

		public override bool GetAutomaticRejectionStatus()
		{
			return false;
		}

		public override bool SetAutomaticRejectionStatus(bool isOpen)
		{
			return false;
		}

		public override bool GetPCAudioPriorityStatus()
		{
			return false;
		}

		public override bool SetPCAudioPriorityStatus(bool isOpen)
		{
			return false;
		}

		public override int GetSleepTime()
		{
			return -1;
		}

		public override bool SetSleepTime(int time)
		{
			return false;
		}

		public override bool GetCallingStatus()
		{
			return false;
		}

		public override bool GetMicMuteAlertStatus()
		{
			return false;
		}

		public override bool SetMicMuteAlertStatus(bool isOpen)
		{
			return false;
		}

		public override bool GetChargingStatus()
		{
			return false;
		}

		public override bool Reset()
		{
			return true;
		}

		public override void PlayPromptSound(EnumHeadsetSoundVolume volume)
		{
		}

		/// <summary>
		/// Formats payload bytes 1 and 2 as hex digits with no separators. For example, bytes 0x01
		/// and 0x23 give "01-23" from BitConverter and "0123" after Replace. Byte 0 is not checked.
		/// </summary>
		private void GetVersionEvent(object sender, List<byte[]> readData)
		{
			if (readData != null && readData.Count > 0)
			{
				DataFrame dataFrame = this.GetDataFrame(readData[0]);
				if (dataFrame != null)
				{
					byte[] payload = dataFrame.Payload;
					byte[] byteArray = new byte[2];
					Array.Copy(payload, 1, byteArray, 0, 2);
					this.Version = BitConverter.ToString(byteArray).Replace("-", "");
					this.log.Info("HSD版本: " + this.Version);
					this.OriginalVersionName = this.Version;
				}
			}
		}

		private void GetDualConnectionStatusEvent(object sender, List<byte[]> readData)
		{
			if (readData != null && readData.Count > 0)
			{
				DataFrame dataFrame = this.GetDataFrame(readData[0]);
				if (dataFrame != null)
				{
					byte[] payload = dataFrame.Payload;
					if (payload != null && payload.Length >= 2)
					{
						// Byte 0 is the reply status, where 0 means success. Byte 1 equal to 1
						// turns dual connection on, and any other value turns it off.
						int result = payload[0];
						int value = payload[1];
						if (result == 0)
						{
							this.IsDualConnection = (value == 1);
						}
					}
				}
			}
		}

		private void SetDualConnectionStatusEvent(object sender, List<byte[]> readData)
		{
			if (readData != null && readData.Count > 0)
			{
				DataFrame dataFrame = this.GetDataFrame(readData[0]);
				if (dataFrame != null)
				{
					byte[] payload = dataFrame.Payload;
					if (payload != null)
					{
						if (payload[0] == 0)
						{
							// Applies the value kept in _setDualStatus only after the device
							// confirms with status 0.
							this.IsDualConnection = this._setDualStatus;
						}
					}
				}
			}
		}

		private void GetBatteryEvent(object sender, List<byte[]> readData)
		{
			if (readData != null && readData.Count > 0)
			{
				DataFrame dataFrame = this.GetDataFrame(readData[0]);
				if (dataFrame != null)
				{
					byte[] payload = dataFrame.Payload;
					byte[] byteArray = new byte[2];
					// Bytes 1 and 2 arrive high byte first. The reverse lets BitConverter on a
					// little-endian machine read them in that order, so 0x0F, 0xF0 becomes 4080.
					Array.Copy(payload, 1, byteArray, 0, 2);
					Array.Reverse(byteArray);
					int battery = BitConverter.ToInt16(byteArray, 0);
					// The raw reading is mapped to a stepped percentage with strict comparisons.
					// For example, 3950 maps to 80, and 4080 itself also maps to 80 because it is
					// not above 4080.
					if (battery > 4080)
					{
						battery = 100;
					}
					else if (battery > 3900)
					{
						battery = 80;
					}
					else if (battery > 3785)
					{
						battery = 60;
					}
					else if (battery > 3500)
					{
						battery = 40;
					}
					else if (battery > 3000)
					{
						battery = 20;
					}
					else
					{
						battery = 0;
					}
					// A reading of 3000 or less yields 0, and 0 is not stored, so Battery keeps
					// its earlier level.
					if (battery > 0)
					{
						this.Battery = battery;
					}
					// isRemindLowBat makes the warning fire only once. The same event object is
					// raised first as REFRESH and then, after its EventEnum is changed, as
					// LOW_BATTERY.
					if (this.Battery <= 20 && !this.isRemindLowBat)
					{
						this.log.Warn("低电量提醒 :" + this.Battery.ToString());
						this.isRemindLowBat = true;
						HeadsetEventData eventData = new HeadsetEventData();
						eventData.EventEnum = HeadsetEventEnum.REFRESH;
						this.OnHeadsetEvent(eventData);
						eventData.EventEnum = HeadsetEventEnum.LOW_BATTERY;
						this.OnHeadsetEvent(eventData);
					}
				}
			}
		}

		/// <summary>
		/// Each frame describes one paired device. Payload byte 3 is the connection status, bytes 4
		/// to 9 are the MAC, byte 10 is the name length and the name follows.
		/// </summary>
		private void GetHistoryPairDeviceEvent(object sender, List<byte[]> readDataList)
		{
			List<HistoryPairDevice> historyPairHeadsets = new List<HistoryPairDevice>();
			foreach (byte[] readData in readDataList)
			{
				DataFrame dataFrame = this.GetDataFrame(readData);
				if (dataFrame != null)
				{
					int offset = 3;
					byte[] payload = dataFrame.Payload;
					HistoryPairDevice historyPairDevice = new HistoryPairDevice();
					if (payload[offset] == 0)
					{
						historyPairDevice.Status = false;
					}
					else
					{
						historyPairDevice.Status = true;
					}
					offset++;
					byte[] mac = new byte[6];
					Array.Copy(payload, offset, mac, 0, mac.Length);
					historyPairDevice.MacByte = mac;
					offset += 6;
					int nameLength = payload[offset];
					// A device whose name length is 0 is skipped.
					if (nameLength != 0)
					{
						offset++;
						byte[] nameBytes = new byte[nameLength];
						Array.Copy(payload, offset, nameBytes, 0, nameLength);
						// Trims trailing zero bytes, so a name field of "Phone" followed by three
						// zero bytes becomes "Phone". If every byte is zero, FindLastIndex returns
						// -1, the array shrinks to empty and the device is dropped.
						Array.Resize(ref nameBytes, Array.FindLastIndex(nameBytes, x => x != 0) + 1);
						string name = Encoding.UTF8.GetString(nameBytes);
						historyPairDevice.Name = name;
						offset += nameLength;
						if (!string.IsNullOrEmpty(name))
						{
							historyPairHeadsets.Add(historyPairDevice);
						}
					}
				}
			}
			// The stored list is replaced only when at least one named device was read, so an
			// empty reply leaves the previous list in place.
			if (historyPairHeadsets != null && historyPairHeadsets.Count > 0)
			{
				this.HistoryPairHeadsets = historyPairHeadsets;
			}
		}

		private void SetPairStatusEvent(object sender, List<byte[]> readData)
		{
		}

		private void DeleteHistoryPairDeviceEvent(object sender, List<byte[]> readData)
		{
			if (readData != null && readData.Count > 0)
			{
				DataFrame dataFrame = this.GetDataFrame(readData[0]);
				if (dataFrame != null)
				{
					byte[] payload = dataFrame.Payload;
					if (payload != null)
					{
						if (payload[0] == 0)
						{
							// Matches the MAC recorded in _deleteDeviceByte. If no device matches,
							// Find yields null and Remove just returns false, but REFRESH is still
							// raised.
							HistoryPairDevice historyPairDevice = this.HistoryPairHeadsets.Find(item => item.MacByte.SequenceEqual(this._deleteDeviceByte));
							this.HistoryPairHeadsets.Remove(historyPairDevice);
							this.OnHeadsetEvent(new HeadsetEventData
							{
								EventEnum = HeadsetEventEnum.REFRESH
							});
						}
					}
				}
			}
		}

		private void ConnectDeviceEvent(object sender, List<byte[]> readData)
		{
			if (readData != null && readData.Count > 0)
			{
				DataFrame dataFrame = this.GetDataFrame(readData[0]);
				if (dataFrame != null)
				{
					byte[] payload = dataFrame.Payload;
					if (payload != null)
					{
						int status = payload[0];
					}
				}
			}
		}

		private void DisConnectDeviceEvent(object sender, List<byte[]> readData)
		{
			if (readData != null && readData.Count > 0)
			{
				DataFrame dataFrame = this.GetDataFrame(readData[0]);
				if (dataFrame != null)
				{
					byte[] payload = dataFrame.Payload;
					if (payload != null)
					{
						if (payload[0] == 0)
						{
							// Marks the device with the MAC in _disConnectMac as disconnected.
							// REFRESH is raised even when no listed device matches.
							HistoryPairDevice historyPairDevice = this.HistoryPairHeadsets.Find(item => item.MacByte.SequenceEqual(this._disConnectMac));
							if (historyPairDevice != null)
							{
								historyPairDevice.Status = false;
							}
							this.OnHeadsetEvent(new HeadsetEventData
							{
								EventEnum = HeadsetEventEnum.REFRESH
							});
						}
					}
				}
			}
		}

		private void GetLanguageEvent(object sender, List<byte[]> readData)
		{
			if (readData != null && readData.Count > 0)
			{
				DataFrame dataFrame = this.GetDataFrame(readData[0]);
				if (dataFrame != null)
				{
					byte[] payload = dataFrame.Payload;
					if (payload != null)
					{
						if (payload[0] == 0)
						{
							EnumHeadsetLanguage language;
							// Enum.TryParse accepts any numeric string, so the byte is stored even
							// when no EnumHeadsetLanguage member has that value.
							if (System.Enum.TryParse(payload[1].ToString(), out language))
							{
								this.Language = language;
							}
						}
					}
				}
			}
		}

		private void SetLanguageEvent(object sender, List<byte[]> readData)
		{
			if (readData != null && readData.Count > 0)
			{
				DataFrame dataFrame = this.GetDataFrame(readData[0]);
				if (dataFrame != null)
				{
					byte[] payload = dataFrame.Payload;
					if (payload != null)
					{
						if (payload[0] == 0)
						{
							this.Language = this._setLang;
						}
					}
				}
			}
		}

		private void GetEQEvent(object sender, List<byte[]> readData)
		{
			if (readData != null && readData.Count > 0)
			{
				DataFrame dataFrame = this.GetDataFrame(readData[0]);
				if (dataFrame != null)
				{
					byte[] payload = dataFrame.Payload;
					if (payload != null)
					{
						if (payload[0] == 0)
						{
							EnumHeadsetEQ eq;
							// Adding one undoes the shift applied in SetEQ, so a wire value of 0
							// becomes enum value 1.
							if (System.Enum.TryParse((payload[1] + 1).ToString(), out eq))
							{
								this.EQ = eq;
							}
						}
					}
				}
			}
		}

		private void SetEQEvent(object sender, List<byte[]> readData)
		{
			if (readData != null && readData.Count > 0)
			{
				DataFrame dataFrame = this.GetDataFrame(readData[0]);
				if (dataFrame != null)
				{
					byte[] payload = dataFrame.Payload;
					if (payload != null)
					{
						if (payload[0] == 0)
						{
							this.EQ = this._setEQ;
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads up to 10 times and stops at the first frame that starts with 0x11, parses and
		/// carries the command cmd. It sleeps 200 ms only after a parsed frame with another
		/// command. The last read is returned even if it never matched, and it may be null.
		/// </summary>
		private byte[] ReadData(HidStream hidStream, int cmd)
		{
			byte[] result = null;
			for (int i = 0; i < 10; i++)
			{
				result = this.Proxy.ReadData(hidStream);
				if (result != null && result.Length >= 1 && result[0] == 0x11)
				{
					DataFrame dataFrame = this.GetDataFrame(result);
					if (dataFrame != null)
					{
						if (dataFrame.Command == cmd)
						{
							break;
						}
						Thread.Sleep(200);
					}
				}
			}
			return result;
		}
	}
}

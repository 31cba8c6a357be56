/*
 * Builds a binary enrolment request as uppercase hex text, sends it as raw bytes over TCP,
 * collects the reply until the server closes the connection, and then parses status, enrol status,
 * database index and public keys out of the reply's hex text. DoRequest drives the socket
 * callbacks in a fixed order, connect then send then receive, and blocks on the StateObject's
 * event after each step. Callbacks record the first failure code in the StateObject, and DoRequest
 * copies it to the client. Multi-byte fields are little-endian. SetTCP_IPConfig and
 * MakeRequestString must run before DoRequest, and the two status getters must run before
 * GetPKSize and GetPK, which rely on the values those getters cache.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace PelbeTo
{
	// State object
	public class StateObject {
		/// <summary>
		/// Each BeginReceive fills at most this many bytes, so a longer reply arrives over several
		/// callbacks.
		/// </summary>
		public const int BufferSize = 512;
		/// <summary>
		/// Manual-reset, so DoRequest must Reset it before each phase or the next WaitOne would
		/// return at once.
		/// </summary>
		public ManualResetEvent jobDone = new ManualResetEvent(false);
		public string strResponse = string.Empty;
		/// <summary>
		/// Failure code recorded by a callback; zero means nothing has failed so far.
		/// </summary>
		public short nMAResponse = 0;
		public Socket workSocket = null;
		public byte[] buffer = new byte[BufferSize];
		/// <summary>
		/// Accumulates the received bytes as hex text across receive callbacks.
		/// </summary>
		public StringBuilder sb = new StringBuilder();

		/// <summary>
		/// Keeps only the first nonzero code, so a later failure cannot overwrite the cause
		/// recorded earlier.
		/// </summary>
		public void SetMARespond(short nValue)
		{
			if(nMAResponse==0)
				nMAResponse = nValue;
		}
	}
	// The object for handling client API

	public class AsynchronousClient
	{
		private static char[] hexDigits = {
									'0','1','2','3','4','5','6','7','8','9',
									'A','B','C','D','E','F'
								};
		private int m_nPort = 11010;
		private string m_strIP = string.Empty;
		private string m_strResponse = string.Empty;
		private string m_strRequest = string.Empty;
		private short m_nEnrolStatus = 0;
		private short m_nMAResp = 0;

		/// <summary>
		/// Reads eight hex chars as a little-endian int: the first four give the low 16 bits, so
		/// "78563412" gives 0x12345678.
		/// </summary>
		private static int HexStringToInt(string str)
		{
			int		byte01 = HexStringToShort(str);
			int		byte23 = HexStringToShort(str.Substring(4, 4));
			return (byte23<<16) | byte01;
		}

		/// <summary>
		/// Reads four hex chars with the low byte first, so "3412" gives 0x1234.
		/// </summary>
		private static short HexStringToShort(string str)
		{		
			int		byte01 = HexStringToByte(str);
			int		byte23 = HexStringToByte(str.Substring(2, 2));
			return (short)((byte23<<8) | byte01);
		}

		/// <summary>
		/// Inverse of HexStringToShort with the low byte first, so 30 becomes "1E00".
		/// </summary>
		private static string ShortToHexString(short nValue)
		{		
			byte 	byte01 = (byte)(nValue);
			byte	byte23 = (byte)(nValue>>8);
			string	str = ByteToHexString(byte01);
			
			str += ByteToHexString(byte23);
			return str;
		}

		/// <summary>
		/// Request layout is ID "21", a two-byte length, then the content fields below; the length
		/// counts only content bytes, 11 fixed ones plus the record ID. strRecordID is expected as
		/// hex text with two chars per byte, so for "ABCD" the ID is 2 bytes, the length is 13 and
		/// the request starts "210D00".
		/// </summary>
		public void MakeRequestString(byte byteDBId, bool bEnrolType, bool bOneFinger, bool bSaveRecord, short nTimeOut, short nExportPK, string strRecordID)
		{
			// Timeout is clamped to 0..30 before it is encoded.
			if(nTimeOut<0)
			{
				nTimeOut = 0;
			}
			else if(nTimeOut>30)
			{
				nTimeOut = 30;
			}
//------------------------------------------MAR-API message request building------------------------------------			
			m_strRequest = "21";						//Message ID
				string	strMsgContent = ByteToHexString(byteDBId);
				short	wMsgLen = 1;						//including 1 bytes of MDBID
				strMsgContent += ShortToHexString(nTimeOut);
				wMsgLen += 2;							//including 2 bytes of timeout value

				byte	byteReserved = 0;
					strMsgContent += ByteToHexString(byteReserved);
					wMsgLen += 1;						//including 1 bytes of reserved

				byte	byteEnrolType = 0;
				if(bEnrolType)
					byteEnrolType = 1;
					strMsgContent += ByteToHexString(byteEnrolType);
					wMsgLen += 1;						//including 1 bytes of enroltype

				// Finger count goes out as 1 or 2 rather than as a 0/1 flag.
				byte	byteOneFinger = 1;
				if(!bOneFinger)
					byteOneFinger = 2;
					strMsgContent += ByteToHexString(byteOneFinger);
					wMsgLen += 1;						//including 1 bytes of singlefinger

				byte	byteSaveRecord = 0;
				if(bSaveRecord)
					byteSaveRecord = 1;
					strMsgContent += ByteToHexString(byteSaveRecord);
					wMsgLen += 1;						//including 1 bytes of saverecord

				byte	bytePKFormat = (byte)nExportPK;
					strMsgContent += ByteToHexString(bytePKFormat);			//public key format
					wMsgLen += 1;										//including 1 bytes of PK format

				strMsgContent += "04";									//TLV Tag of Record ID
				wMsgLen += 1;											//including 1 byte of RecordID tag

				// The length field counts bytes, which is half the hex chars.
				short	wRecordIDLen = (short)(strRecordID.Length/2);
					strMsgContent += ShortToHexString(wRecordIDLen);	//RecordID length
					strMsgContent += strRecordID;						//RecordID
					wMsgLen += (short)(wRecordIDLen + 2);				//including 2 bytes of RecordID length

			m_strRequest += ShortToHexString(wMsgLen);					//Message length
			m_strRequest += strMsgContent;								//Message content
//------------------------------------------MAR-API message request building------------------------------------
		}

		public void SetTCP_IPConfig(short nPort, string strIP)
		{
			m_nPort = nPort;
			m_strIP = strIP;
		}

		/// <summary>
		/// Parses two hex chars, high nibble first; MakeByte decides how each char maps.
		/// </summary>
		public static byte HexStringToByte(string str)
		{
			byte	b1 = MakeByte(str[0]);
			byte	b2 = MakeByte(str[1]);			
			return (byte)((b1<<4) | (b2&0x0f));
		}
		public static string ByteToHexString(Byte byteData)
		{
			char[] hexString = new char[2];
			hexString[0] = hexDigits[ byteData >> 4 ];
			hexString[1] = hexDigits[ byteData & 0x0F ];
			return new string(hexString);
		}

		/// <summary>
		/// Encodes only the first nSize bytes, capped at the array length, because the receive
		/// buffer is reused and still holds older bytes past the last read.
		/// </summary>
		public static string ByteArrayToHexString(byte[] byteData, int nSize)
		{

			if(nSize > byteData.Length)
				nSize = byteData.Length;
			
			char[] hexString = new char[nSize * 2];

			for(int i = 0; i < nSize; i++)
			{
				hexString[i*2] = hexDigits[ byteData[i] >> 4 ];
				hexString[i*2+1] = hexDigits[ byteData[i] & 0x0F ];
			}

			return new string(hexString);
		}

		private void SetMARespond(short nValue)
		{
			if(m_nMAResp==0)
				m_nMAResp = nValue;
		}

		/// <summary>
		/// Clears earlier results, then for each phase starts the async operation and waits on
		/// jobDone until its callback signals. Any status set by a callback ends the call early
		/// after the socket is closed. Exceptions thrown here, such as an unparsable IP, record
		/// status 3.
		/// </summary>
		public void DoRequest()
		{
	        StateObject state = new StateObject();

			m_strResponse = string.Empty;
			m_nEnrolStatus = 0;
			m_nMAResp = 0;

			try {
				IPAddress ipAddress = IPAddress.Parse(m_strIP);
				IPEndPoint remoteEP = new IPEndPoint(ipAddress, m_nPort);
				Socket client = new Socket(AddressFamily.InterNetwork,
					SocketType.Stream, ProtocolType.Tcp);
				state.workSocket = client;
				client.BeginConnect(remoteEP, 
					new AsyncCallback(ConnectCallback), state);
				if(state.nMAResponse==0)
					state.jobDone.WaitOne();

				if(state.nMAResponse!=0)
				{
					SetMARespond(state.nMAResponse);
					client.Close();
					return;
				}

				// Send request.
				state.jobDone.Reset();

				// The Reset just above is needed because the connect callback left jobDone
				// signalled; without it the wait below would return before the send completes.
				if(state.nMAResponse==0)
					Send(state, m_strRequest);
				if(state.nMAResponse==0)
					state.jobDone.WaitOne();
				if(state.nMAResponse!=0)
				{
					SetMARespond(state.nMAResponse);
					client.Shutdown(SocketShutdown.Both);
					client.Close();
					return;
				}
				// Receive response
				state.jobDone.Reset();
				// The receive finishes only when the server closes its side, so this wait lasts
				// until the whole reply is in.
				if(state.nMAResponse==0)
					Receive(state);
				if(state.nMAResponse==0)
					state.jobDone.WaitOne();
				if(state.nMAResponse!=0)
				{
					SetMARespond(state.nMAResponse);
					client.Shutdown(SocketShutdown.Both);
					client.Close();
					return;
				}

				// Status is zero here, and the response is copied only on this path, so
				// m_strResponse stays empty after any failure.
				SetMARespond(state.nMAResponse);
				if(state.nMAResponse==0)
					m_strResponse = state.strResponse;
				client.Shutdown(SocketShutdown.Both);
				client.Close();
				client = null;

				return;
			}
			catch (Exception)
			{
				SetMARespond(3);
			}
		}

		/// <summary>
		/// Signals jobDone whether or not the connect succeeded, so DoRequest is released on a
		/// failed connect too; the failure records status 3.
		/// </summary>
		private static void ConnectCallback(IAsyncResult ar)
		{
			StateObject state = (StateObject) ar.AsyncState;

			try {
				Socket client = state.workSocket;
				client.EndConnect(ar);
			} catch (Exception) {
				state.SetMARespond(3);
			}
			state.jobDone.Set();
		}

		private void Receive(StateObject state)
		{
			try 
			{
				Socket client = state.workSocket;
				client.BeginReceive(state.buffer,0,StateObject.BufferSize,0,
					new AsyncCallback(ReceiveCallback), state);
			} catch (Exception) {
				state.SetMARespond(-1);
				state.jobDone.Set();
			}
		}

		/// <summary>
		/// Each nonzero read appends its bytes and starts another receive; a zero-byte read means
		/// the peer closed, which completes the reply.
		/// </summary>
		private static void ReceiveCallback( IAsyncResult ar ) {
			StateObject state = (StateObject) ar.AsyncState;
			try 
			{
				Socket client = state.workSocket;
				int bytesRead = client.EndReceive(ar);
				if (bytesRead > 0) 
				{
					state.sb.Append(ByteArrayToHexString(state.buffer, bytesRead));
					client.BeginReceive(state.buffer,0,StateObject.BufferSize,0,
						new AsyncCallback(ReceiveCallback), state);
				}
				else
				{
					// An empty reply leaves strResponse empty, and GetMAResponseStatus later
					// reports that as status 6.
					if(state.sb.Length > 1)
					{
						state.strResponse = state.sb.ToString();
					}
					state.jobDone.Set();
				}
			} catch (Exception) {
				state.SetMARespond(-1);
				state.jobDone.Set();
			}
		}

		/// <summary>
		/// Maps 'A'..'F' to 10..15 and every other char by its offset from '0'.
		/// </summary>
		private static byte MakeByte(char ch)
		{
			byte byteRetData = 0;

			if(ch>='A' && ch <='F')
				byteRetData = (byte)(ch-'A'+10);
			else
				byteRetData = (byte)(ch-'0');
				
			return byteRetData;
		}

		/// <summary>
		/// Each pair of hex chars becomes one byte, so the request goes out as raw binary.
		/// </summary>
		private static byte[] HexStringToByteArray(string strHex)
		{	
			byte[]		retData = new byte[strHex.Length / 2];

			for(int i = 0; i < strHex.Length; i += 2)
			{
				retData[i/2] = HexStringToByte(strHex.Substring(i, 2));
			}
			return retData;
		}

		/// <summary>
		/// A failure to start or finish the send records status 4.
		/// </summary>
		private static void Send(StateObject state, String data) {
			byte[] byteData = HexStringToByteArray(data);
			Socket client = state.workSocket;
			try
			{
				client.BeginSend(byteData, 0, byteData.Length, 0,
					new AsyncCallback(SendCallback), state);
			} catch (Exception) {
				state.SetMARespond(4);
				state.jobDone.Set();
			}
		}

		private static void SendCallback(IAsyncResult ar) {
			StateObject state = (StateObject) ar.AsyncState;

			try {
				Socket client = state.workSocket;
				int bytesSent = client.EndSend(ar);
				Console.WriteLine("Sent {0} bytes to server.", bytesSent);
					state.jobDone.Set();
			} catch (Exception) {
				state.SetMARespond(4);
				state.jobDone.Set();
			}
		}

		/// <summary>
		/// Returns a cached nonzero status first; otherwise it checks that the reply has at least 4
		/// bytes (8 hex chars) and message ID 0x21, then reads the status byte at byte offset 3.
		/// Values 181..255 become negative, so 0xFF gives -1. A nonzero result is cached, and that
		/// cache makes the key getters return nothing.
		/// </summary>
		public short GetMAResponseStatus()
		{
			if(m_nMAResp != 0)
				return m_nMAResp;
			if(m_strResponse.Length < 8)		//return relpondStatus, response length is too short
			{
				m_nMAResp = 6;
				return m_nMAResp;
			}
			byte	byteID = HexStringToByte(m_strResponse);
			if(byteID!=0x21)		//return relpondStatus, message ID is invalid
			{
				m_nMAResp = 6;
				return m_nMAResp;
			}
			m_nMAResp = HexStringToByte(m_strResponse.Substring(6, 2));
			if(m_nMAResp>180 && m_nMAResp<256)
				m_nMAResp-=256;
			return m_nMAResp;
		}
		/// <summary>
		/// Enrol status is the byte at offset 4, made signed in the same way; a reply shorter than
		/// 5 bytes gives 0 and caches nothing.
		/// </summary>
		public short GetMAEnrolStatus()
		{
			if(m_nEnrolStatus!=0)
				return m_nEnrolStatus;
			if(m_strResponse.Length < 10)
				return 0;
			m_nEnrolStatus = HexStringToByte(m_strResponse.Substring(8, 2));
			if(m_nEnrolStatus>180 && m_nEnrolStatus<256)
				m_nEnrolStatus-=256;
			return m_nEnrolStatus;
		}

		/// <summary>
		/// Bytes 5..8 hold the index as a little-endian int; shorter replies give 0.
		/// </summary>
		public int GetUserDBIndex()
		{
			if(m_strResponse.Length < 18)
				return 0;

			return HexStringToInt(m_strResponse.Substring(10, 8));
 	    }

		/// <summary>
		/// Reads a key header at hex position nOffset+18: tag byte 2, then a two-byte size. Returns
		/// 0 when either earlier getter cached a nonzero status, so GetMAResponseStatus and
		/// GetMAEnrolStatus must run first. A reply that is too short or has the wrong tag records
		/// status 6.
		/// </summary>
		public short GetPKSize(short nOffset)
		{
			if( (m_nMAResp!=0) || (m_nEnrolStatus!=0))
				return 0;
			if(m_strResponse.Length < (24+nOffset))
			{
				m_nMAResp = 6;
				return 0;
			}
			byte	byteID = HexStringToByte(m_strResponse.Substring(nOffset + 18, 2));
			if(byteID!=2)		//return 0, public key tag is invalid
			{
				m_nMAResp = 6;
				return 0;
			}
			return HexStringToShort(m_strResponse.Substring(nOffset+20, 4));
		}
		public void DoTrace()
		{
			Console.WriteLine("Request: {0}", m_strRequest);
			Console.WriteLine("Response: {0}", m_strResponse);
		}

		/// <summary>
		/// Returns nSize bytes of key as hex from position nOffset+24, just after the header that
		/// GetPKSize read; sizes outside 170..256, including the 0 that GetPKSize returns on
		/// failure, give an empty string.
		/// </summary>
		public string GetPK(short nOffset, short nSize)
		{
			if((nSize<170) || (nSize>256) || (m_nMAResp!=0) || (m_nEnrolStatus!=0))
				return string.Empty;
			if(m_strResponse.Length < ((nSize*2) + nOffset + 24) && m_nMAResp == 0)
				m_nMAResp = 6;
			if(m_nMAResp == 0)
				return m_strResponse.Substring(nOffset + 24, nSize * 2);
			return string.Empty;
		}

	}
}

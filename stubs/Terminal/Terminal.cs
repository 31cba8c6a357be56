// Stand-in for the fingerprint terminal: no machine here has the device. It answers the enrol
// request (message ID 0x21) that AsynchronousClient sends, with templates computed from the
// record ID and the finger number, and keeps the saved records in memory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PelbeTo.Stubs
{
	public class Terminal
	{
		private TcpListener m_listener = null;
		private Dictionary<byte, List<string>> m_savedRecords = new Dictionary<byte, List<string>>();

		public static void Main(string[] args)
		{
			int nPort = 11010;
			if(args.Length > 0)
				nPort = int.Parse(args[0]);
			new Terminal().Start(nPort);
			Console.WriteLine("Terminal stand-in listening on 127.0.0.1:{0}", nPort);
			Thread.Sleep(Timeout.Infinite);
		}

		// Listens on 127.0.0.1 and serves connections one after another; returns the port it listens on
		public int Start(int nPort)
		{
			m_listener = new TcpListener(IPAddress.Loopback, nPort);
			m_listener.Start();
			Thread thread = new Thread(Serve);
			thread.IsBackground = true;
			thread.Start();
			return ((IPEndPoint)m_listener.LocalEndpoint).Port;
		}

		private void Serve()
		{
			while(true)
			{
				using(TcpClient client = m_listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					byte[] byteHeader = new byte[3];
					stream.ReadExactly(byteHeader, 0, 3);
					byte[] byteContent = new byte[byteHeader[1] | (byteHeader[2] << 8)];
					stream.ReadExactly(byteContent, 0, byteContent.Length);
					byte[] byteResponse = Enrol(byteContent);
					stream.Write(byteResponse, 0, byteResponse.Length);
				}
			}
		}

		// Request content: DB id, timeout (2), reserved, enrol type, finger count, save record, PK format, tag 04, record ID length (2), record ID
		private byte[] Enrol(byte[] byteContent)
		{
			byte byteDBId = byteContent[0];
			int nFingers = byteContent[5];
			bool bSaveRecord = byteContent[6] == 1;
			int nRecordIDLen = byteContent[9] | (byteContent[10] << 8);
			string strRecordID = BitConverter.ToString(byteContent, 11, nRecordIDLen);
			if(!m_savedRecords.ContainsKey(byteDBId))
				m_savedRecords[byteDBId] = new List<string>();
			List<string> records = m_savedRecords[byteDBId];

			List<byte> response = new List<byte>();
			response.Add(0);					//response status
			if(records.Contains(strRecordID))
			{
				response.Add(0xFF);				//enrol status -1: record ID already saved
				AddLittleEndian(response, 0, 4);
			}
			else
			{
				response.Add(0);				//enrol status
				int nIndex = 0;
				if(bSaveRecord)
				{
					records.Add(strRecordID);
					nIndex = records.Count;
				}
				AddLittleEndian(response, nIndex, 4);
				for(int nFinger = 1; nFinger <= nFingers; nFinger++)
				{
					byte[] byteTemplate = MakeTemplate(byteContent, nRecordIDLen, nFinger);
					response.Add(2);			//TLV tag of PK
					AddLittleEndian(response, byteTemplate.Length, 2);
					response.AddRange(byteTemplate);
				}
			}
			response.InsertRange(0, new byte[] { 0x21, (byte)response.Count, (byte)(response.Count >> 8) });
			return response.ToArray();
		}

		// A template of 170 to 256 bytes drawn from the record ID and the finger number
		private static byte[] MakeTemplate(byte[] byteContent, int nRecordIDLen, int nFinger)
		{
			uint nSeed = (uint)nFinger;
			for(int i = 0; i < nRecordIDLen; i++)
				nSeed = nSeed * 31 + byteContent[11 + i];
			byte[] byteTemplate = new byte[170 + nSeed % 87];
			for(int i = 0; i < byteTemplate.Length; i++)
			{
				nSeed = nSeed * 1103515245 + 12345;
				byteTemplate[i] = (byte)(nSeed >> 16);
			}
			return byteTemplate;
		}

		private static void AddLittleEndian(List<byte> bytes, int nValue, int nSize)
		{
			for(int i = 0; i < nSize; i++)
				bytes.Add((byte)(nValue >> (8 * i)));
		}
	}
}

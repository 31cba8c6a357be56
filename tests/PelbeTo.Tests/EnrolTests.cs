/*
 * Drives Enrol over loopback against a Terminal on a free port, or a hand-written listener, and
 * checks its outputs. Enrol returns false on success and true when MAResp holds an error status.
 * Each call overwrites the shared fields.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PelbeTo.Stubs;
using Xunit;

namespace PelbeTo.Tests
{
	public class EnrolTests
	{
		private short	m_nEnrolStatus;
		private int		m_nRecordDBIndex;
		private string	m_strPK1;
		private string	m_strPK2;
		private short	m_nMAResp;

		// Calls Enrol as a caller does, through the COM interface, on DB 1 with save record set
		private bool Enrol(int nPort, string strRecordID, bool bOneFinger)
		{
			Charles.EnrolInterface enrol = new Charles.EnrolClass();
			return enrol.Enrol((short)nPort, "127.0.0.1", 1, false, bOneFinger, true, 0, strRecordID,
				out m_nEnrolStatus, out m_nRecordDBIndex, 10, out m_strPK1, out m_strPK2, out m_nMAResp);
		}

		// A loopback port that nothing listens on and that fits Enrol's short nPort
		private static int FreePort()
		{
			// Tries ports upward from 20000 until one binds, then releases it for the caller to
			// listen on.
			for(int nPort = 20000; ; nPort++)
			{
				try
				{
					TcpListener listener = new TcpListener(IPAddress.Loopback, nPort);
					listener.Start();
					listener.Stop();
					return nPort;
				}
				catch(SocketException)
				{
				}
			}
		}

		[Fact]
		public void EnrolsOneFinger()
		{
			int nPort = new Terminal().Start(FreePort());
			StringWriter trace = new StringWriter();
			Console.SetOut(trace);

			Assert.False(Enrol(nPort, "41424344", true));
			Assert.Equal(0, m_nMAResp);
			Assert.Equal(0, m_nEnrolStatus);
			// Index 1 because the new Terminal returns the record count after saving into DB 1's
			// empty list.
			Assert.Equal(1, m_nRecordDBIndex);
			// Templates are 170 to 256 bytes, at two hex characters per byte.
			Assert.InRange(m_strPK1.Length, 170 * 2, 256 * 2);
			Assert.Equal(string.Empty, m_strPK2);
			// Message ID 0x21 and length 15, then DB 1, timeout 10, reserved, enrol type, one
			// finger, save record, PK format, tag 04, ID length 4 and the ID bytes.
			Assert.Contains("Request: 210F00010A00000001010004040041424344", trace.ToString());
			Assert.Contains("Response: 21", trace.ToString());
			Assert.Contains(m_strPK1, trace.ToString());
		}

		[Fact]
		public void EnrolsTwoFingersWithATemplateEach()
		{
			int nPort = new Terminal().Start(FreePort());

			Assert.False(Enrol(nPort, "41424344", false));
			Assert.Equal(0, m_nMAResp);
			Assert.InRange(m_strPK1.Length, 170 * 2, 256 * 2);
			Assert.InRange(m_strPK2.Length, 170 * 2, 256 * 2);
			// The finger number seeds each template, so the two templates differ.
			Assert.NotEqual(m_strPK1, m_strPK2);
		}

		[Fact]
		public void ErrorsComeBackAsStatuses()
		{
			// nothing listening: status 3
			Assert.True(Enrol(FreePort(), "41424344", true));
			Assert.Equal(3, m_nMAResp);

			// a reply whose message ID is not 0x21: status 6
			int nPort = FreePort();
			TcpListener listener = new TcpListener(IPAddress.Loopback, nPort);
			listener.Start();
			Thread thread = new Thread(delegate()
			{
				using(TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					// 18 bytes is the whole request: 3 header bytes, 11 fixed content bytes and 4
					// ID bytes.
					byte[] byteRequest = new byte[18];
					stream.ReadExactly(byteRequest, 0, byteRequest.Length);
					// Message ID 0x22 with a two-byte body.
					stream.Write(new byte[] { 0x22, 0x02, 0x00, 0x00, 0x00 }, 0, 5);
				}
			});
			thread.Start();
			Assert.True(Enrol(nPort, "41424344", true));
			Assert.Equal(6, m_nMAResp);
			thread.Join();
			listener.Stop();

			// a record ID already saved in the DB: a non-zero enrol status and no templates
			nPort = new Terminal().Start(FreePort());
			Enrol(nPort, "41424344", true);
			// The repeat finds the ID already saved, so Terminal answers enrol status 0xFF and
			// sends no templates.
			Enrol(nPort, "41424344", true);
			Assert.Equal(0, m_nMAResp);
			Assert.NotEqual(0, m_nEnrolStatus);
			Assert.Equal(string.Empty, m_strPK1);
			Assert.Equal(string.Empty, m_strPK2);
		}
	}
}

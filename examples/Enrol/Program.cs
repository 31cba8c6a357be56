/*
 * Reads the terminal's IP, port, upper-case hex record ID and an optional fourth argument, makes
 * one Enrol call and prints each value it hands back.
 */
using System;
using PelbeTo;

namespace PelbeTo.Examples
{
	// Enrols a person on the terminal: Enrol <IP> <port> <record ID in upper-case hex> [2]
	public class Program
	{
		public static void Main(string[] args)
		{
			string	strIP = args[0];
			// short.Parse throws for ports above 32767.
			short	nPort = short.Parse(args[1]);
			string	strRecordID = args[2];
			// Only a fourth argument of exactly "2" asks for two fingers; a missing or other value
			// enrols one.
			bool	bOneFinger = !(args.Length > 3 && args[3] == "2");
			short	pnEnrolStatus;
			int		pnRecordDBIndex;
			string	pstrPK1;
			string	pstrPK2;
			short	pnMAResp;

			Charles.EnrolInterface enrol = new Charles.EnrolClass();
			bool bResult = enrol.Enrol(nPort, strIP, 1, false, bOneFinger, true, 0, strRecordID,
				out pnEnrolStatus, out pnRecordDBIndex, 10, out pstrPK1, out pstrPK2, out pnMAResp);
			Console.WriteLine("Enrol returned: {0}", bResult);
			Console.WriteLine("Response status: {0}", pnMAResp);
			Console.WriteLine("Enrol status: {0}", pnEnrolStatus);
			Console.WriteLine("Record DB index: {0}", pnRecordDBIndex);
			Console.WriteLine("PK1: {0}", pstrPK1);
			Console.WriteLine("PK2: {0}", pstrPK2);
		}
	}
}

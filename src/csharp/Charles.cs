/*
 * Exposes one Enrol call through an interface and class that carry fixed Guid attributes for COM
 * interop, and runs a single AsynchronousClient through it: configure, build the request, send,
 * then read the status fields and one or two public keys from the reply. The getters are called in
 * the order the client requires, because the key getters depend on statuses cached by the first
 * two.
 */
using System;
using System.Runtime.InteropServices;
namespace PelbeTo
{
	public class Charles
	{
		public Charles()
		{
		}
	//====================================Interface====================================

		[Guid("C6489F38-0ABD-4cff-9F06-A59F04CC4575")]
		public interface EnrolInterface
		{
		bool Enrol(
			short		nPort,
			string		strIP,
			byte		byteDBId,	
			bool		bEnrolType,
			bool		bOneFinger,
			bool		bSaveRec,
			short		nExportPK,
			string		strRecordID,
			out short	pnEnrolStatus,
			out int		pnRecordDBIndex,
			short		nTimeOut,
			out string	pstrPK1,
			out string	pstrPK2,
			out short	pnMAResp
			);

		};
		[Guid("7A78823A-9B29-4d46-989C-A5A6D877A740")]
		public class EnrolClass : EnrolInterface
		{
		bool EnrolInterface.Enrol(
			short		nPort,
			string		strIP,
			byte		byteDBId,	
			bool		bEnrolType,
			bool		bOneFinger,
			bool		bSaveRec,
			short		nExportPK,
			string		strRecordID,
			out short	pnEnrolStatus,
			out int		pnRecordDBIndex,
			short		nTimeOut,
			out string	pstrPK1,
			out string	pstrPK2,
			out short		pnMAResp
			)
		{
			short	nOffset = 0;
			short	wPKSize = 0;
			// construct the AsynchronousClient instant
			AsynchronousClient	clientAPI = new AsynchronousClient();
			
			clientAPI.SetTCP_IPConfig(nPort, strIP);
			clientAPI.MakeRequestString(byteDBId, bEnrolType, bOneFinger, bSaveRec, nTimeOut, nExportPK, strRecordID);
			clientAPI.DoRequest();
			pnMAResp = clientAPI.GetMAResponseStatus();
			pnEnrolStatus = clientAPI.GetMAEnrolStatus();
			pnRecordDBIndex = clientAPI.GetUserDBIndex();
			wPKSize = clientAPI.GetPKSize(nOffset);
			pstrPK1 = clientAPI.GetPK(nOffset, wPKSize);
			if(!bOneFinger)
			{
			// Skips the first key's hex text plus its tag and size fields (2+4 chars), so the
			// second header is read where the first key ends; a 200-byte key gives offset 406.
			nOffset = (short)(wPKSize * 2 + 6);
			wPKSize = clientAPI.GetPKSize(nOffset);
			pstrPK2 = clientAPI.GetPK(nOffset, wPKSize);
			}
			else
				pstrPK2 = string.Empty;
			clientAPI.DoTrace();
			clientAPI = null;
			// Returns true when pnMAResp is nonzero; the statuses themselves come back through the
			// out parameters.
			return pnMAResp != 0;
		}
		};
	}
}

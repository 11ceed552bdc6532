/*
 * Runs a TLS listener that takes framed commands from a server, stores a pushed PDF and its
 * parameter file under a shared application-data folder, starts a separate signer process and
 * sends the signer's outcome back to the server. Every TCP frame is a 4-byte length followed by
 * UTF-8 text of the form type~authID~payload. OnListenerConnectionAvailable reads the frame with
 * ReadData, splits it with GetMessageTypeAndAuthID, checks the ID with checkAuthID and dispatches
 * on the type. A signing session is a PDF push and then a proceed request on one connection, kept
 * in _stream while the signer runs. The signer reports over a named pipe to
 * WaitForConnectionCallBack, which sends the document or status and waits for the server's
 * receipt; curTransType and _transRunning decide whether other connections get a busy reply or may
 * steer the running session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.IO.Pipes;
using System.IO;
using System.Globalization;
using System.Xml;
using System.Windows;
using System.Diagnostics;
using System.Reflection;
using System.Security.AccessControl;
using elmeLor.Model;
using elmeLor.Signing;
using PDFSigningClientApp.Dto;

namespace elmeLor
{
    /// <summary>
    /// All state lives in instance fields shared by the TCP listener callback, the named-pipe
    /// callback, the timeout timer callback and the UDP receive callback. These callbacks can run
    /// on different threads, and the order of work between them is carried only by the flags
    /// _transRunning and curTransType.
    /// </summary>
    class PDFSigningClient
    {
           
            /// <summary>
            /// The receiveClient field initializer has already bound the UDP port before this body
            /// runs. The body sets the data folder, clears the busy flag and starts both the UDP
            /// responder and the TLS listener. Any exception from these steps is only logged.
            /// </summary>
            public PDFSigningClient()
            {
                try
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("********* IXSALIA PRO CLIENT STARTED ********");
                    }
                    // Sets _filePath. It must run before StartListening, because StartListening
                    // calls DeleteTempFiles, which enumerates _filePath, and every session folder
                    // path is built from it.
                    GetApplicationPath();
                    // The busy flag starts cleared, so the first connection is not turned away
                    // with CLIENTBUSY.
                    _transRunning = false;
                    StartListening();
                }
                catch (Exception ex)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient EXCEPTION = " + ex.Message);
                    }
                }
                // Blocks on a key press, so the constructor, and with it the console process,
                // keeps waiting while connections are served by the listener and pipe callbacks.
                // This also happens after a startup failure.
                Console.ReadKey();
            }
      

        /// <summary>
        /// This method will take the callback when the listener knows there is the incoming connection.
        /// </summary>
        private void OnListenerConnectionAvailable(object sender, SecureConnectionResults args)
        {
            // One call handles one accepted connection, on one of three paths. A connection that
            // arrives while another is mid-read gets CLIENTBUSY. One that arrives while a session
            // is in progress is parsed by parseNewData and may only query or control that session.
            // Otherwise the connection becomes _stream and its frames are read in a loop until a
            // case returns.
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: In OnListener");
                }

                // A failed accept or handshake reported by the listener ends here. The busy flag
                // is cleared so that the next connection is not answered as busy because of this
                // failure.
                if (args.AsyncException != null)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: OnListener :: AsyncException = " + args.AsyncException);
                    }
                    _transRunning = false;
                    return;
                }

                // _transRunning is set true by ReadData at the start of every read and cleared on
                // each exit path of the handlers. A true value therefore means another connection
                // is between reading its request and finishing its reply.
                if (_transRunning == true)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: OnListener :: another transaction running");
                    }
                    // newStream is this new connection, not _stream; the busy reply and the close
                    // below affect only it.
                    SslStream newStream = args.SecureStream;
                    // The read timeout bounds each one-byte read below to WAIT_FOR_DATA_RECEIVING
                    // milliseconds, so a silent peer cannot hold this handler forever.
                    newStream.ReadTimeout = WAIT_FOR_DATA_RECEIVING;

					// Just to drain the leftover data CLIENTSTATUS request
					byte[] newbufferRead = new byte[50];
					int newlenRead = 0;
					// Only the 4-byte length prefix is consumed, one byte per Read, stopping early
					// if Read returns 0 at end of stream. The rest of the request is never read,
					// because the busy reply does not depend on it and the connection is closed
					// right after.
					while(newlenRead < 4)
					{
						byte[] tmpBuff = new byte[1];
						if(newStream.Read(tmpBuff,0,1) == 1)
						{
							newbufferRead[newlenRead] = tmpBuff[0];
							newlenRead ++;
						}
						else
						{
							break;
						}
					}
                    newbufferRead = null;

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: OnListener :: Before sending BUSY status as another transaction running");
                    }
                    
                    // The busy reply is a bare length-prefixed status with no file name.
                    // CLIENTBUSY is 10 UTF-8 bytes, so 14 bytes go out: the length 10 in
                    // BitConverter's byte order, then the text.
                    byte[] statusMsg = GenerateResponseMessage(CLIENTBUSY);
                    newStream.Write(statusMsg);
                    newStream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                    // Closing this stream leaves the session connection in _stream untouched.
                    newStream.Close();

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: OnListener :: After sending BUSY status as another transaction running");
                    }
                    return;
                }

                else if (curTransType != TransactionType.None)
                {

                    // This branch runs when no read is underway but a session is in progress, for
                    // example while the signer is open after PROCEEDFORSIGNING. The new connection
                    // may only query the client or send one of the four session controls.
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: OnListener :: Current running transaction = " + curTransType.ToString());
                    }

                    // _stream still holds the connection that started the session. That is why the
                    // outcomes of the controls below are written both to newStream and to _stream.
                    SslStream newStream = args.SecureStream;

                    // parseNewData reads and authenticates one frame from newStream and folds it
                    // into a TransactionType. An ID mismatch, a control from a different server
                    // address and a plain status query all become ClientStatus; any other
                    // authenticated type becomes Other.
                    TransactionType NewTransType = parseNewData(newStream);

                    switch (NewTransType)
                    {
                        // Besides real status queries, this case is reached for an authentication
                        // failure and for a session control sent from another address, because
                        // parseNewData maps all of them to ClientStatus. Each gets CLIENTBUSY, and
                        // the running session is not touched.
                        case TransactionType.ClientStatus:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Received client status, hence return busy status to the server.");
                            }
                            
                            byte[] statusClient = GenerateResponseMessage(CLIENTBUSY);
                            newStream.Write(statusClient);

                            newStream.Close();
                            _transRunning = false;
                            return;

                        case TransactionType.TerminateSigningSession:

                            // curTransType holds the terminate type while the signer is being
                            // stopped and is set back to None at the end of this case, which ends
                            // the session.
                            curTransType = TransactionType.TerminateSigningSession;

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Terminate Signing session transaction received from server.");
                            }

                            // Returns 0 when signer processes were found and killed, 2 when none
                            // was running, and 1 when an exception occurred during the lookup or
                            // kill.
                            int terminateSgnSession = TerminateSigningSession();

                            switch (terminateSgnSession)
                            {
                                case 0:
                                    //Successfully terminated signing session

                                    if (_signingTimeout != 0)
                                    {
                                        if (log.IsDebugEnabled)
                                        {
                                            log.Debug("PDFSigningClient :: OnListener :: Timer cancelled.");
                                        }
                                        // The timeout timer is only created when _signingTimeout
                                        // is non-zero, so the same test guards its disposal here.
                                        // Without this, OnSigningTimeout could fire later, kill a
                                        // signer started by a new session and delete its temp
                                        // files.
                                        if (_timer != null)
                                        {
                                            _timer.Dispose();
                                        }
                                    }

                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: OnListener :: Successfully terminated signing session");
                                    }
                                    
                                    // The same status frame goes to the requesting connection and
                                    // to the session connection, so both sides that wait on this
                                    // session learn it ended. _stream can be null if no connection
                                    // has reached the main loop yet.
                                    byte[] sgnSessionSUCS = GenerateResponseMessage(TRANSTERMINATESIGNINGSESSIONSUCCESS);
                                    newStream.Write(sgnSessionSUCS);

                                    if (_stream != null)
                                    {
                                        _stream.Write(sgnSessionSUCS);
                                    }
            

                                    // Temp files are removed only on a successful terminate. On
                                    // failure or not-running they are left in place.
                                    DeleteTempFiles();

                                    break;

                                case 1:
                                    //Unable to terminate signing session

                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: OnListener :: Unable to terminate signing session");
                                    }
                                    
                                    // A failed terminate still ends the session state below, even
                                    // though signer processes may still be running.
                                    byte[] sgnSessionFAIL = GenerateResponseMessage(TRANSTERMINATESIGNINGSESSIONFAILED);
                                    newStream.Write(sgnSessionFAIL);
                                    if (_stream != null)
                                    {
                                        _stream.Write(sgnSessionFAIL);
                                    }

                                    break;

                                case 2:
                                    //Signing session is not running

                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: OnListener :: Signing session is not running");
                                    }
                                    
                                    // A not-running result still resets curTransType below, so a
                                    // session whose signer already exited is cleared by this
                                    // request.
                                    byte[] sgnSessionNRunning = GenerateResponseMessage(SIGNINGSESSIONNOTRUNNING);
                                    newStream.Write(sgnSessionNRunning);
                                    if (_stream != null)
                                    {
                                        _stream.Write(sgnSessionNRunning);
                                    }

                                    break;
                            }
                                

                            // _bytesReceived holds the payload split off by
                            // GetMessageTypeAndAuthID inside parseNewData. It is dropped so that a
                            // later read cannot act on stale bytes.
                            if (_bytesReceived != null)
                            {
                                _bytesReceived = null;
                            }

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Out TERMINATESIGNINGSESSION");
                            }
                            // None marks the session as over, so the next connection takes the
                            // ordinary path and becomes the new _stream.
                            curTransType = TransactionType.None;

                            newStream.Close();
                            _transRunning = false;
                            return;

                        case TransactionType.SaveSignedDocument:
                            // curTransType keeps this value after the case returns, so the session
                            // stays in progress and later connections still go through
                            // parseNewData.
                            curTransType = TransactionType.SaveSignedDocument;

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Save signed document transaction received from server.");
                            }
                            // A true result only means the command reached the signer's pipe
                            // within the 10-second connect timeout. The signer's own result
                            // arrives later through WaitForConnectionCallBack and is written to
                            // _stream.
                            bool saveSgnDocStatus = SaveSignedDocument();

                            if(saveSgnDocStatus)
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Send TRANSSAVESIGNEDDOCSUCCESS status to server");
                                }
                                byte[] saveSignedDocStatusSuccess = GenerateResponseMessage(TRANSSAVESIGNEDDOCSUCCESS);
                                newStream.Write(saveSignedDocStatusSuccess);
                                if (_stream != null)
                                {
                                    _stream.Write(saveSignedDocStatusSuccess);
                                }
                            }
                            else
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Send TRANSSAVESIGNEDDOCFAILED status to server");
                                }
                                byte[] saveSignedDocStatusNotSuccess = GenerateResponseMessage(TRANSSAVESIGNEDDOCFAILED);
                                newStream.Write(saveSignedDocStatusNotSuccess);
                                if (_stream != null)
                                {
                                    _stream.Write(saveSignedDocStatusNotSuccess);
                                }
                            }

                            newStream.Close();
                            _transRunning = false;
                            return;
                        case TransactionType.ResumeSiginigSession:
                            // As with save, curTransType keeps this value after the case, so the
                            // session is still treated as running.
                            curTransType = TransactionType.ResumeSiginigSession;

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Resume signing session transaction received from server.");
                            }
                            // ResumeSigningSession sends its command without opening a status
                            // pipe. A true result means the pipe connected and the write was
                            // started.
                            bool resumeSgnSessionStatus = ResumeSigningSession();

                            if (resumeSgnSessionStatus)
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Send TRANSRESUMESIGNINGSESSIONSUCCESS status to server");
                                }
                                byte[] resumeSgnSessionStatusSuccess = GenerateResponseMessage(TRANSRESUMESIGNINGSESSIONSUCCESS);
                                newStream.Write(resumeSgnSessionStatusSuccess);
                                if (_stream != null)
                                {
                                    _stream.Write(resumeSgnSessionStatusSuccess);
                                }
                            }
                            else
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Send TRANSRESUMESIGNINGSESSIONFAILED status to server");
                                }
                                byte[] resumeSgnSessionStatusNotSuccess = GenerateResponseMessage(TRANSRESUMESIGNINGSESSIONFAILED);
                                newStream.Write(resumeSgnSessionStatusNotSuccess);
                                if (_stream != null)
                                {
                                    _stream.Write(resumeSgnSessionStatusNotSuccess);
                                }
                            }

                            newStream.Close();
                            _transRunning = false;
                            return;
                        case TransactionType.CloseSigningSession:
                            // The close command, like save, opens a fresh status pipe server
                            // first, so the signer's answer to the close is handled by
                            // WaitForConnectionCallBack.
                            curTransType = TransactionType.CloseSigningSession;

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Close signing session transaction received from server.");
                            }
                            // A true result means the command was handed to the pipe. The session
                            // itself ends only when the signer's status arrives and one of the
                            // terminal branches of WaitForConnectionCallBack runs.
                            bool closeSgnSessionStatus = CloseSigningSession();

                            if (closeSgnSessionStatus)
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Send TRANSCLOSESIGNINGSESSIONSUCCESS status to server");
                                }
                                byte[] closeSgnSessionStatusSuccess = GenerateResponseMessage(TRANSCLOSESIGNINGSESSIONSUCCESS);
                                newStream.Write(closeSgnSessionStatusSuccess);
                                if (_stream != null)
                                {
                                    _stream.Write(closeSgnSessionStatusSuccess);
                                }
                            }
                            else
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Send TRANSCLOSESIGNINGSESSIONFAILED status to server");
                                }
                                byte[] closeSgnSessionStatusNotSuccess = GenerateResponseMessage(TRANSCLOSESIGNINGSESSIONFAILED);
                                newStream.Write(closeSgnSessionStatusNotSuccess);
                                if (_stream != null)
                                {
                                    _stream.Write(closeSgnSessionStatusNotSuccess);
                                }
                            }

                            newStream.Close();
                            _transRunning = false;
                            return;

                        // parseNewData never returns these three values. Like None below, they
                        // leave the switch and fall through to adopting newStream as _stream and
                        // reading it in the main loop.
                        case TransactionType.TerminateHomeScreen:
                        case TransactionType.SetupHomeScreen:
                        case TransactionType.PdfReceived:
                            break;

                        // Any authenticated type other than status and the four session controls
                        // is refused while a session runs. This includes a new PUSHPDF,
                        // PROCEEDFORSIGNING and the home-screen codes, and they are answered with
                        // CLIENTBUSY rather than an error code.
                        case TransactionType.Other:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: The transaction type received from the server is not permitted. Hence return busy status.");
                            }
                            
                            byte[] statusOther = GenerateResponseMessage(CLIENTBUSY);
                            newStream.Write(statusOther);

                            newStream.Close();
                            _transRunning = false;
                            return;

                        // None comes back when parseNewData could not read, parse or handle a
                        // frame. The code then adopts newStream as the main connection. The frame
                        // that parseNewData already consumed is not replayed, so the loop waits
                        // for the next one.
                        case TransactionType.None:
                            break;
                    }
                }
                // From here this connection is the session connection. WaitForConnectionCallBack
                // and the control branches above write to _stream after this handler has returned,
                // so the stream is not closed on the normal paths below.
                _stream = args.SecureStream;

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: OnListener :: Server Connection secured: " + _stream.IsAuthenticated);
                }

                // Start reading the data
                while (true)
                {
                    // The loop only repeats after a successful PUSHPDF, whose case breaks out of
                    // the switch instead of returning. Every other case returns, so a session is a
                    // PDF push followed by PROCEEDFORSIGNING on the same connection.
                    _stream.ReadTimeout = WAIT_FOR_DATA_RECEIVING;

                    try
                    {
                        _ms = null;

                        // ReadData replaces _ms itself. It returns null for a short length prefix,
                        // a zero length, a stream that ends before dataLength bytes arrive, or an
                        // IOException that it catches and logs.
                        _ms = ReadData(_stream);
                    }
                    catch (IOException IOEx)
                    {
                        // On a read error the session is abandoned, even if a PDF was already
                        // pushed on this connection.
                        curTransType = TransactionType.None;
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: OnListener :: ReadData EXCEPTION = " + IOEx.Message);
                        }
                        Console.ReadKey();
                        _transRunning = false;
                        curTransType = TransactionType.None;
                        return;
                    }

                    // A null buffer covers both an empty message and a dropped or timed-out
                    // connection. curTransType is cleared, so a push already received on this
                    // connection no longer counts as a session, though its files stay until the
                    // next DeleteTempFiles.
                    if (_ms == null)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: OnListener :: Data received from server is empty. Hence terminate the Signing session.");
                        }
                        _transRunning = false;
                        curTransType = TransactionType.None;
                        return;
                    }

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: OnListener :: Begin Transaction");
                    }

                    // On success, _messageType, _AuthID and _bytesReceived (the payload after the
                    // second '~') are set. A body without two tildes, or with nothing after the
                    // second one, counts as malformed and gets ERRUNKNOWN.
                    if (!GetMessageTypeAndAuthID(_ms))
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: OnListener :: Incorrect message format received from Server. Hence send unknown error to the Server.");
                        }
                        
                        byte[] statusError = GenerateResponseMessage(UNKNOWNERROR);
                        if (_stream != null)
                        {
                            _stream.Write(statusError);
                        }

                        // Dropping the payload here keeps ReadPDFData or ReadHomeScreenData from
                        // ever seeing a frame that failed to parse.
                        if (_bytesReceived != null)
                        {
                            _bytesReceived = null;
                        }
                        _transRunning = false;
                        return;
                    }

                    // The ID is compared with a plain string equality, so it is case-sensitive,
                    // against the value read through UpdateRegistry. A mismatch gets ERRAUTHFAILED
                    // and ends this connection's handling.
                    if (!checkAuthID())
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: OnListener :: Server authenticationID mismatch with the Client authenticationID. Hence send authentication failed status to Server.");
                        }
                        
                        byte[] statusErrorAuth = GenerateResponseMessage(AUTHENTICATIONFAILED);

                        if (_stream != null)
                        {
                            _stream.Write(statusErrorAuth);
                        }

                        if (_bytesReceived != null)
                        {
                            _bytesReceived = null;
                        }

                        _transRunning = false;
                        return;
                    }

                    // Message types are compared as strings: the one-character codes "1" to "6"
                    // declared as CLIENTSTATUS through TERMINATEHOMESCREEN.
                    switch (_messageType)
                    {
                        case CLIENTSTATUS:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: in CLIENTSTATUS");
                            }

                            // After a PUSHPDF on this same connection, curTransType is PushPDF, so
                            // a status query that follows it in the loop is answered busy. A first
                            // frame on a fresh connection reaches here with None and gets
                            // CLIENTAVAILABLE.
                            if (curTransType != TransactionType.None)
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: " + curTransType.ToString());
                                }
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Client is busy. Hence send busy status to Server");
                                }
                                
                                byte[] statusBusy = GenerateResponseMessage(CLIENTBUSY);
                                if (_stream != null)
                                {
                                    _stream.Write(statusBusy);
                                }
                            }
                            else
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Client is available. Hence send available status to Server");
                                }
                                
                                byte[] statusAvailable = GenerateResponseMessage(CLIENTAVAILABLE);
                                if (_stream != null)
                                {
                                    _stream.Write(statusAvailable);
                                }
                            }

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: out CLIENTSTATUS");
                            }
                            _transRunning = false;
                            return;

                        case PUSHPDF:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: In PUSHPDF");
                            }

                            // PushPDF marks the start of a session. From now on, other connections
                            // go through parseNewData until the session ends.
                            curTransType = TransactionType.PushPDF;

                            // The server address is recorded so that parseNewData accepts the four
                            // session controls only while the listener's ServerAddress equals this
                            // value.
                            _serverIPAddress = _listenerSocket.ServerAddress;
                            // ReadPDFData parses the push payload and writes <name>.xml and
                            // <name>.pdf plus a ParameterSchema.xml template into a folder named
                            // after the PDF under _filePath. It returns false on any missing part
                            // or exception.
                            if (ReadPDFData())
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: PDF data received successfully from Server");
                                }
                                
                                // The acknowledgement is free text rather than a status constant,
                                // for example "Received PDF file doc.pdf of length 52000". It is
                                // framed by GenerateResponseMessage like the other replies.
                                String PUSHPDFMsg = "Received PDF file " + _pdfFileName + " of length " + _pdfFileDataLen;

                                byte[] pdfFileRECV = GenerateResponseMessage(PUSHPDFMsg);
                                if (_stream != null)
                                {
                                    _stream.Write(pdfFileRECV);
                                }

                                if (_bytesReceived != null)
                                {
                                    _bytesReceived = null;
                                }

                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Out PUSHPDF");
                                }
                            }
                            else
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Unable to receive the PDF data from Server");
                                }
                                
                                byte[] pdfFileNRECV = GenerateResponseMessage(TRANSPUSHPDFFAILED);
                                if (_stream != null)
                                {
                                    _stream.Write(pdfFileNRECV);
                                }

                                if (_bytesReceived != null)
                                {
                                    _bytesReceived = null;
                                }

                                // Partly written session files are removed and curTransType reset,
                                // so after a failed push the client reports itself available
                                // again.
                                DeleteTempFiles();
                                curTransType = TransactionType.None;

                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Out PUSHPDF");
                                }
                                _transRunning = false;
                                return;
                            }

                            // break, not return: the while loop goes on to read the next frame on
                            // this connection, expected to be PROCEEDFORSIGNING.
                            break;

                        case PROCEEDFORSIGNING:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: in PROCEEDFORSIGNING");
                            }
                            // The push state becomes ProceedForSigning. It stays that way after a
                            // successful start until WaitForConnectionCallBack, a terminate or the
                            // timeout ends the session.
                            curTransType = TransactionType.ProceedForSigning;
                            // ProceedForSigning starts the signer and arms the status pipe, then
                            // returns without waiting. _stream is kept open so the pipe callback
                            // can report to the server.
                            bool resPFS = ProceedForSigning(_stream);

                            // On failure ProceedForSigning has already reset curTransType, closed
                            // its pipe server and disposed any timer. Only the error frame remains
                            // to be sent here.
                            if (!resPFS)
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Failed to proceed for signing. Hence send error status to Server.");
                                }
                                
                                // GenerateMessage prefixes the status with the PDF's base name,
                                // for example "doc~SIGNERROR". It returns null if _pdfFileName has
                                // no dot, hence the null check.
                                byte[] indata = GenerateMessage(PDFSIGNINGERROR);
                                if(indata != null)
                                {
                                    try
                                    {
                                        if (_stream != null)
                                        {
                                            _stream.Write(indata);
                                            _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                                        }
                                    }
                                    catch(Exception ex)
                                    {
                                        if (log.IsDebugEnabled)
                                        {
                                            log.Debug("PDFSigningClient :: OnListener :: Unable to send the ERROR status to the server in a given period of time. EXCEPTION = " + ex.Message);
                                        }
                                    }
                                    indata = null;
                                }
                                else
                                {
                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: OnListener :: Error in generating the message.");
                                    }
                                }
                            }
                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Out PROCEEDFORSIGNING");
                            }
                            // The handler returns with _transRunning cleared while curTransType
                            // stays ProceedForSigning on success. New connections are then
                            // answered through parseNewData while the signer runs.
                            _transRunning = false;
                            return;

                        case SETUPHOMESCREEN:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: in HOMESCREENSETUP");
                            }

                            // The setup state blocks other connections through parseNewData only
                            // for the duration of this case and is reset to None before it
                            // returns.
                            curTransType = TransactionType.SetupHomeScreen;

                            // ReadHomeScreenData stores the settings through UpdateRegistry. For
                            // the image or video display types it also replaces the media files in
                            // the folder that UpdateRegistry reports.
                            if (ReadHomeScreenData())
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Send TRANSHOMESCREENSETUPSUCCESS to Server.");
                                }
                                
                                byte[] statussuccessHome = GenerateResponseMessage(TRANSHOMESCREENSETUPSUCCESS);
                                if (_stream != null)
                                {
                                    _stream.Write(statussuccessHome);
                                }
                            }
                            else
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: OnListener :: Send TRANSHOMESCREENSETUPFAILED to Server.");
                                }
                                
                                byte[] statusfailureHome = GenerateResponseMessage(TRANSHOMESCREENSETUPFAILED);
                                if (_stream != null)
                                {
                                    _stream.Write(statusfailureHome);
                                }
                            }

                            if (_bytesReceived != null)
                            {
                                _bytesReceived = null;
                            }

                            // Setup clears temp files whatever the result, which also removes any
                            // session folder left from an earlier push.
                            DeleteTempFiles();


                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Before Restarting home screen");
                            }

                            // RestartHomeScreen starts the program without checking for a running
                            // instance. ReadHomeScreenData only killed existing instances when its
                            // payload had a media block, so a failed setup can leave two running.
                            RestartHomeScreen();

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Out HOMESCREENSETUP");
                            }

                            curTransType = TransactionType.None;

                            _transRunning = false;

                            return;

                        case TERMINATEHOMESCREEN:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: in TERMINATEHOMESCREEN");
                            }
                            curTransType = TransactionType.TerminateHomeScreen;
                            // Returns 0 when home-screen processes were killed and the helper
                            // launch was attempted, 1 on an exception, and 2 when none was
                            // running.
                            int res = TerminateHomeScreen();

                            switch (res)
                            {
                                case 0:
                                    //Successfully terminated home screen

                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: OnListener :: Send TRANSTERMINATEHOMESCREENSUCCESS status to Server");
                                    }
                                    
                                    byte[] termsuccessHome = GenerateResponseMessage(TRANSTERMINATEHOMESCREENSUCCESS);
                                    if (_stream != null)
                                    {
                                        _stream.Write(termsuccessHome);
                                    }

                                    break;

                                case 1:
                                    //Unable to terminate home screen

                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: OnListener :: Send TRANSTERMINATEHOMESCREENFAILED status to Server");
                                    }
                                    
                                    byte[] termfailureHome = GenerateResponseMessage(TRANSTERMINATEHOMESCREENFAILED);
                                    if (_stream != null)
                                    {
                                        _stream.Write(termfailureHome);
                                    }

                                    break;

                                case 2:
                                    //Home screen is not running

                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: OnListener :: Send HOMESCREENNOTRUNNING status to Server");
                                    }
                                    
                                    byte[] termnotrunningHome = GenerateResponseMessage(HOMESCREENNOTRUNNING);
                                    if (_stream != null)
                                    {
                                        _stream.Write(termnotrunningHome);
                                    }
                                    break;
                            }

                            if (_bytesReceived != null)
                            {
                                _bytesReceived = null;
                            }

                            // Terminating the home screen also clears session folders and files,
                            // like the setup case.
                            DeleteTempFiles();


                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Out TERMINATEHOMESCREEN");
                            }
                            curTransType = TransactionType.None;

                            _transRunning = false;

                            return;

                        case TERMINATESIGNINGSESSION:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: in TERMINATESIGNINGSESSION");
                            }
                            curTransType = TransactionType.TerminateSigningSession;
                            // This is the same terminate as in the busy branch, but the request
                            // arrives on the main connection. So the reply goes only to _stream
                            // and the timer is not disposed here.
                            int terminateSgnSession = TerminateSigningSession();

                            switch (terminateSgnSession)
                            {
                                case 0:
                                    //Successfully terminated signing session

                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: OnListener :: Send TRANSTERMINATESIGNINGSESSIONSUCCESS status to Server");
                                    }
                                    
                                    byte[] sgnSessionSUCS = GenerateResponseMessage(TRANSTERMINATESIGNINGSESSIONSUCCESS);
                                    if (_stream != null)
                                    {
                                        _stream.Write(sgnSessionSUCS);
                                    }

                                    DeleteTempFiles();

                                    break;

                                case 1:
                                    //Unable to terminate signing session

                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: OnListener :: Send TRANSTERMINATESIGNINGSESSIONFAILED status to Server");
                                    }
                                    
                                    byte[] sgnSessionFAIL = GenerateResponseMessage(TRANSTERMINATESIGNINGSESSIONFAILED);
                                    if (_stream != null)
                                    {
                                        _stream.Write(sgnSessionFAIL);
                                    }

                                    break;

                                case 2:
                                    //Signing session is not running

                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: OnListener :: Send SIGNINGSESSIONNOTRUNNING status to Server");
                                    }
                                    
                                    byte[] sgnSessionNRunning = GenerateResponseMessage(SIGNINGSESSIONNOTRUNNING);
                                    if (_stream != null)
                                    {
                                        _stream.Write(sgnSessionNRunning);
                                    }

                                    break;
                            }

                            if (_bytesReceived != null)
                            {
                                _bytesReceived = null;
                            }

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Out TERMINATESIGNINGSESSION");
                            }
                            curTransType = TransactionType.None;

                            _transRunning = false;
                            return;

                        // This covers PDFRECEIVED, PDFREJECTED and any unknown code. "7" and "8"
                        // are only meaningful as receipts, which GetDocReceiptStatus reads while
                        // waiting for them.
                        default:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Incorrect message type received from Server. Message type = " + _messageType);
                            }

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: OnListener :: Send UNKNOWNERROR status to Server");
                            }
                            
                            byte[] statuserror = GenerateResponseMessage(UNKNOWNERROR);
                            if (_stream != null)
                            {
                                _stream.Write(statuserror);
                            }

                            curTransType = TransactionType.None;

                            _transRunning = false;
                            return;
                    }

                }
            }
            catch (IOException ex)
            {
                // Write failures on either stream surface as IOException and end this connection's
                // handling with the session folders removed. Exception types other than
                // IOException are not caught by this handler.
                DeleteTempFiles();
                Console.WriteLine("PDFSigningClient :: OnListener :: EXCEPTION = " + ex.Message);
                curTransType = TransactionType.None;
            }
        }

        /// <summary>
        /// Callback of the asynchronous wait for the ixsaLia Signer on the named pipe.
        /// </summary>
        private void WaitForConnectionCallBack(IAsyncResult iar)
        {
            // Declared outside the try so that the catch block at the end can close a form left
            // open by a failed send.
            frmSubmitting submittingForm = null;
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: in WaitForConnectionCallBack");
                }
                // AsyncState is the pipe server handed to BeginWaitForConnection by
                // ProceedForSigning, SaveSignedDocument or CloseSigningSession. Each status
                // therefore needs its own freshly created server.
                NamedPipeServerStream pipeServer = (NamedPipeServerStream)iar.AsyncState;

                // End waiting for the connection
                pipeServer.EndWaitForConnection(iar);

                // A single Read of up to 50 bytes is taken as the whole signer status. The
                // recognised statuses are short words such as DONE or MSGRUNNING.
                byte[] buffer = new byte[50];
                MemoryTributary pipeMS = new MemoryTributary();

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Before reading data");
                }

                // Read the incoming data
                int lenRead = pipeServer.Read(buffer, 0, buffer.Length);

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Data length read from ixsaLia Signer is " + lenRead);
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Data received from ixsaLia Signer is " + Encoding.UTF8.GetString(buffer));
                }

                // Only lenRead bytes are kept, so the unused tail of the 50-byte buffer does not
                // enter the status text. A read of 0 bytes leaves pipeMS empty, which is handled
                // as no response below.
                pipeMS.Write(buffer, 0, lenRead);

                System.Threading.Thread.Sleep(500);

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Before pipeServer close");
                }
                
                // Kill the pipe
                pipeServer.Close();
                // The pipe is closed before any reply goes to the server, so a further status from
                // the signer needs a new pipe server.
                pipeServer = null;

                // Any status, including interim ones like MSGRUNNING, disposes the timer. The
                // timeout therefore covers only the wait for the signer's first status after
                // ProceedForSigning.
                if (_signingTimeout != 0)
                {
                    if (_timer != null)
                    {
                        _timer.Dispose();
                    }
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Timer cancelled.");
                    }
                }
                
                UpdateRegistry updatereg = new UpdateRegistry();
                // The dedicated option is compared with "0" for restarting the home screen and
                // with "1" for choosing the tablet wording. Any other value does neither.
                String IsDedicatedClient = updatereg.GetDedicatedOption();

                if (IsDedicatedClient == "0")
                {
                    updatereg.GetDisplayHomeScreen();
                    updatereg.GetHomeScreenMinimizeOption();
                }


                // An empty read means the signer connected and closed without writing. It is
                // treated like an ERROR status: SIGNERROR is sent and the session ends.
                if (pipeMS.Length <= 0)
                {
                    // No response received from ixsaLia Signer
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: No response received from ixsaLia Signer. Before sending the ERROR status to server.");
                    }
                    
                    byte[] errorMessage = GenerateMessage(PDFSIGNINGERROR);
                    if(errorMessage != null)
                    {
                        try
                        {
                            if (_stream != null)
                            {
                                _stream.Write(errorMessage);
                                _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send the ERROR status to the server in a given period of time. EXCEPTION = " + ex.Message);
                            }
                        }
                        errorMessage = null;
                    }
                    else
                    {
                        if(log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to generate ERROR message.");
                        }
                    }

                    pipeMS.Close();
                    
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: StartHomeScreen");
                    }

                    curTransType = TransactionType.None;

                    DeleteTempFiles();

                    if (IsDedicatedClient == "0")
                    {
                        StartHomeScreen(true);
                    }
                }
                else
                {
                    // The status is the received bytes as UTF-8 with NUL characters removed, so a
                    // signer that pads its message with zeros still matches the constants. For
                    // example, "DONE" followed by two NUL bytes becomes "DONE".
                    String outdata = Encoding.UTF8.GetString(pipeMS.ToArray());

                    outdata = outdata.Replace("\0", string.Empty);

                    pipeMS.Close();

                    // statusForm is local to this call. Each branch closes the previous form
                    // before showing a new message.
                    frmSubmitStatus statusForm = null;

                    switch (outdata)
                    {
                        case CANCEL:
                            //Client has cancelled the session

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Send CANCEL status to Server.");
                            }
                            
                            // Builds "<base name>~SIGNCANCELLED" behind a 4-byte length. It
                            // returns null if _pdfFileName has no dot.
                            byte[] cancelMessage = GenerateMessage(PDFSENDCANCELLED);
                            if(cancelMessage != null)
                            {
                                try
                                {
                                    // Close the open forms
                                    if (submittingForm != null)
                                    {
                                        submittingForm.Close();
                                    }

                                    // The submitting form is shown and refreshed before the
                                    // blocking Write, so its text is painted while the write waits
                                    // up to its timeout.
                                    submittingForm = new frmSubmitting();
                                    submittingForm.Status = "Submitting status to server, please wait.";
                                    submittingForm.Show();
                                    submittingForm.Refresh();

                                    submittingForm.Refresh();

                                    _stream.Write(cancelMessage);
                                    _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;

                                    // Close the open forms
                                    if (submittingForm != null)
                                    {
                                        submittingForm.Close();
                                    }

                                    if (statusForm != null)
                                    {
                                        statusForm.Close();
                                    }

                                    statusForm = new frmSubmitStatus();

                                    // "1" gives a different text only when WPF's
                                    // SystemParameters.IsTabletPC is true; every other case shows
                                    // the short text.
                                    if (IsDedicatedClient == "1")
                                    {

                                        if (System.Windows.SystemParameters.IsTabletPC)
                                        {
                                            statusForm.Status = "Session cancelled by user.  Please return the tablet.";
                                        }
                                        else
                                        {
                                            statusForm.Status = "Session cancelled by user.";
                                        }
                                    }
                                    else
                                    {
                                        statusForm.Status = "Session cancelled by user.";
                                    }

                                    statusForm.TimeDelay = 5000;

                                    statusForm.Show();
                                    statusForm.Refresh();
                                    statusForm.Close();
                                }
                                catch (Exception ex)
                                {
                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send the CANCEL status to the server in a given period of time. EXCEPTION = " + ex.Message);
                                    }

                                    // Close the open forms
                                    if (submittingForm != null)
                                    {
                                        submittingForm.Close();
                                    }

                                    // Close the open forms
                                    if (statusForm != null)
                                    {
                                        statusForm.Close();
                                    }

                                    // Reached when the write throws, for example on a timeout or a
                                    // broken connection. ShowDialog is modal, so this thread waits
                                    // until the user closes the dialog before the session is reset
                                    // below.
                                    frmSubmitFailure failureForm = new frmSubmitFailure();

                                    if (IsDedicatedClient == "1")
                                    {
                                        if (System.Windows.SystemParameters.IsTabletPC)
                                        {
                                            failureForm.Status = "Communication failure. Please return the tablet.";
                                        }
                                        else
                                        {
                                            failureForm.Status = "Communication failure.";
                                        }
                                    }
                                    else
                                    {
                                        failureForm.Status = "Communication failure.";

                                    }
                                    failureForm.ShowDialog();

                                    
                                }
                                cancelMessage = null;
                            }
                            else
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Error in generating CANCEL message.");
                                }
                                if (submittingForm != null)
                                {
                                    submittingForm.Close();
                                }
                            }

                            // Every terminal branch ends the same way: session reset, session
                            // files removed, and the home screen started when the option is "0".
                            curTransType = TransactionType.None;

                            DeleteTempFiles();

                            if (IsDedicatedClient == "0")
                            {
                                StartHomeScreen(true);
                            }
                            break;

                        case ERROR:
                            //Error in Client

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Send ERROR status to Server.");
                            }
                            
                            // Sent as SIGNERROR, the same code used when the pipe delivered no
                            // status or the signer could not be started.
                            byte[] errorMessage = GenerateMessage(PDFSIGNINGERROR);
                            if(errorMessage != null)
                            {
                                try
                                {
                                    if (_stream != null)
                                    {
                                        _stream.Write(errorMessage);
                                        _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    if(log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send the ERROR status to the server in a given period of time. EXCEPTION = " + ex.Message);
                                    }

                                    frmSubmitFailure failureForm = new frmSubmitFailure();

                                    if (IsDedicatedClient == "1")
                                    {
                                        if (System.Windows.SystemParameters.IsTabletPC)
                                        {
                                            failureForm.Status = "Communication failure. Please return the tablet.";
                                        }
                                        else
                                        {
                                            failureForm.Status = "Communication failure.";
                                        }
                                    }
                                    else
                                    {
                                        failureForm.Status = "Communication failure.";
                                    }
                                    failureForm.ShowDialog();

                                }
                                errorMessage = null;
                            }
                            else
                            {
                                if(log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Error in generating ERROR message.");
                                }
                            }

                            curTransType = TransactionType.None;

                            DeleteTempFiles();

                            if (IsDedicatedClient == "0")
                            {
                                StartHomeScreen(true);
                            }
                            break;

                        case EXPIRED:
                            //Document Expired.. Error in Client

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Send EXPIRED status to Server.");
                            }
                            
                            // EXPIRED from the signer is reported as PDOCEXPIRED. Only a failed
                            // send shows a form in this branch.
                            byte[] expiredMessage = GenerateMessage(PDFSIGNINGEXPIRED);
                            if(expiredMessage != null)
                            {
                                try
                                {
                                    if (_stream != null)
                                    {
                                        _stream.Write(expiredMessage);
                                        _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    if(log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send the EXPIRED status to the server in a given period of time. EXCEPTION = " + ex.Message);
                                    }

                                    frmSubmitFailure failureForm = new frmSubmitFailure();

                                    if (IsDedicatedClient == "1")
                                    {
                                        if (System.Windows.SystemParameters.IsTabletPC)
                                        {
                                            failureForm.Status = "Communication failure. Please return the tablet.";
                                        }
                                        else
                                        {
                                            failureForm.Status = "Communication failure.";
                                        }
                                    }
                                    else
                                    {
                                        failureForm.Status = "Communication failure.";
                                    }
                                    failureForm.ShowDialog();

                                }
                                expiredMessage = null;
                            }
                            else
                            {
                                if(log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Error in generating EXPIRED message.");
                                }
                            }

                            curTransType = TransactionType.None;

                            DeleteTempFiles();

                            if (IsDedicatedClient == "0")
                            {
                                StartHomeScreen(true);
                            }
                            break;

                        case DONE:
                        case FORMUNCHANGED:

                            //Succesfully completed the Signing Process

                            byte[] PDFData = null;

                            // FORMUNCHANGED sends the same frame layout as DONE with a zero-length
                            // PDF, so the server gets the filled parameter file but no document
                            // bytes.
                            if (outdata == FORMUNCHANGED)
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Send FORMUNCHANGED status to Server");
                                }
                                PDFData = GenerateEmptyPDFData();
                            }
                            else
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Send DONE status to Server");
                                }
                                // GeneratePDFData reads the PDF and ParameterSchema.xml from the
                                // session folder, so it must run before the DeleteTempFiles call
                                // below.
                                PDFData = GeneratePDFData();
                            }
                            
                            // A null frame, from a missing file, an empty PDF or a name without a
                            // dot, skips the send, but the code still goes on to wait for a
                            // receipt.
                            if (PDFData != null)
                            {
                                try
                                {
                                    // Close the open forms
                                    if (submittingForm != null)
                                    {
                                        submittingForm.Close();
                                    }

                                    submittingForm = new frmSubmitting();
                                    submittingForm.Status = "Submitting document to server, please wait.";
                                    submittingForm.Show();
                                    submittingForm.Refresh();

                                    submittingForm.Refresh();

                                    if (_stream != null)
                                    {
                                        _stream.Write(PDFData);
                                        _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                                    }

                                    // Close the open forms
                                    if (submittingForm != null)
                                    {
                                        submittingForm.Close();
                                    }

                                    if (statusForm != null)
                                    {
                                        statusForm.Close();
                                    }

                                    // This status form is left open while the receipt is awaited.
                                    // Whichever receipt branch runs next closes it before showing
                                    // the outcome.
                                    statusForm = new frmSubmitStatus();
                                    statusForm.Status = "Document submitted. Waiting for server acknowledgement...";
                                    statusForm.TimeDelay = 0;

                                    statusForm.Show();
                                    statusForm.Refresh();
                                }
                                catch(Exception ex)
                                {
                                    if(log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send the PDF data to the server in a given period of time. EXCEPTION = " + ex.Message);
                                    }

                                    // Close the open forms
                                    if (submittingForm != null)
                                    {
                                        submittingForm.Close();
                                    }

                                    // Close the open forms
                                    if (statusForm != null)
                                    {
                                        statusForm.Close();
                                    }

                                    frmSubmitFailure failureForm = new frmSubmitFailure();
                                    
                                    if (IsDedicatedClient == "1")
                                    {
                                        if (System.Windows.SystemParameters.IsTabletPC)
                                        {
                                            failureForm.Status = "Communication failure. Please return the tablet.";
                                        }
                                        else
                                        {
                                            failureForm.Status = "Communication failure.";
                                        }
                                    }
                                    else
                                    {
                                        failureForm.Status = "Communication failure.";
                                    }
                                    failureForm.ShowDialog();


                                    PDFData = null;

                                    curTransType = TransactionType.None;

                                    DeleteTempFiles();

                                    if (IsDedicatedClient == "0")
                                    {
                                        StartHomeScreen(true);
                                    }
                                    // A failed send returns early and skips the receipt wait,
                                    // after resetting the session like the other terminal
                                    // branches.
                                    return;
                                }
                                PDFData = null;
                            }
                            else
                            {
                                if(log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Error in generating the PDF data.");
                                }
                            }

                            // The files are no longer needed once the frame is built. They are
                            // deleted before the possibly long wait for a receipt.
                            DeleteTempFiles();

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Wait for receiving receipt from Server.");
                            }
                            //wait to get the receipt of PDF file from server
                            int docReceiptStatus = GetDocReceiptStatus(_stream);

                            // GetDocReceiptStatus reads one frame from _stream, with each read
                            // bounded by WAIT_FOR_DATA_RECEIVING. It returns 1 for PDFRECEIVED, 2
                            // for PDFREJECTED, and 0 for anything else, including timeouts,
                            // malformed frames and ID mismatches.
                            switch(docReceiptStatus)
                            {
                                case 1:

                                    // Close the open forms
                                    if (statusForm != null)
                                    {
                                        statusForm.Close();
                                    }

                                    statusForm = new frmSubmitStatus();

                                    if (IsDedicatedClient == "1")
                                    {
                                        if (System.Windows.SystemParameters.IsTabletPC)
                                        {
                                            statusForm.Status = "Document submission completed successfully. Please return the tablet.";
                                        }
                                        else
                                        {
                                            statusForm.Status = "Document submission completed successfully.";
                                        }
                                    }
                                    else
                                    {
                                        statusForm.Status = "Document submission completed successfully.";
                                    }
                                    statusForm.TimeDelay = 5000;

                                    statusForm.Show();
                                    statusForm.Refresh();
                                    statusForm.Close();


                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Send RECEIPTRECEIVEDSUCCESS status to Server.");
                                    }

                                    try
                                    {
                                        // The acknowledgement is a bare status frame with no file
                                        // name, built by GenerateResponseMessage.
                                        byte[] receiptMessage = GenerateResponseMessage(RECEIPTRECEIVEDSUCCESS);
                                        if (_stream != null)
                                        {
                                            _stream.Write(receiptMessage);
                                            _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (log.IsDebugEnabled)
                                        {
                                            log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send RECEIPTRECEIVEDSUCCESS to Server in a given period of time. EXCEPTION = " + ex.Message);
                                        }
                                    }

                                    break;

                                // A rejection is still acknowledged with RECEIPTRECEIVEDSUCCESS:
                                // the client did receive a valid receipt, and only its verdict
                                // differs from case 1.
                                case 2:

                                    // Close the open forms
                                    if (statusForm != null)
                                    {
                                        statusForm.Close();
                                    }

                                    statusForm = new frmSubmitStatus();

                                    if (IsDedicatedClient == "1")
                                    {
                                        if (System.Windows.SystemParameters.IsTabletPC)
                                        {
                                            statusForm.Status = "Transaction rejected as the signing session is invalid. Please return the tablet.";
                                        }
                                        else
                                        {
                                            statusForm.Status = "Transaction rejected as the signing session is invalid.";
                                        }
                                    }
                                    else
                                    {
                                        statusForm.Status = "Transaction rejected as the signing session is invalid.";
                                    }
                                    
                                    statusForm.TimeDelay = 5000;

                                    statusForm.Show();
                                    statusForm.Refresh();
                                    statusForm.Close();

                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Send RECEIPTRECEIVEDSUCCESS status to Server.");
                                    }
                                    
                                    try
                                    {
                                        byte[] receiptMessage = GenerateResponseMessage(RECEIPTRECEIVEDSUCCESS);
                                        if (_stream != null)
                                        {
                                            _stream.Write(receiptMessage);
                                            _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (log.IsDebugEnabled)
                                        {
                                            log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send RECEIPTRECEIVEDSUCCESS status to server in a given period of time. EXCEPTION = " + ex.Message);
                                        }
                                    }
                                    break;

                                // No receipt, or an invalid one, is answered with
                                // RECEIPTRECEIVEDFAILED on the same stream. An error while sending
                                // it is only logged.
                                default:
                                    // Close the open forms
                                    if (statusForm != null)
                                    {
                                        statusForm.Close();
                                    }

                                    statusForm = new frmSubmitStatus();
                                    if (IsDedicatedClient == "1")
                                    {
                                        if (System.Windows.SystemParameters.IsTabletPC)
                                        {
                                            statusForm.Status = "Unable to receive response from the server. Please return the tablet.";
                                        }
                                        else
                                        {
                                            statusForm.Status = "Unable to receive response from the server.";
                                        }
                                    }
                                    else
                                    {
                                        statusForm.Status = "Unable to receive response from the server.";
                                    }

                                    statusForm.TimeDelay = 3000;


                                    statusForm.Show();
                                    statusForm.Refresh();
                                    statusForm.Close();
                                    if (log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Send RECEIPTRECEIVEDFAILED status to Server.");
                                    }
                                    
                                    try
                                    {
                                        byte[] receiptMessage = GenerateResponseMessage(RECEIPTRECEIVEDFAILED);
                                        if (_stream != null)
                                        {
                                            _stream.Write(receiptMessage);
                                            _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (log.IsDebugEnabled)
                                        {
                                            log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send RECEIPTRECEIVEDFAILED status to Server in a given period of time. EXCEPTION = " + ex.Message);
                                        }
                                    }
                                    break;

                                    
                            }
                            
                            // The session ends here for all three receipt outcomes. Session files
                            // were already removed before the wait.
                            curTransType = TransactionType.None;

                            if (IsDedicatedClient == "0")
                            {
                                StartHomeScreen(true);
                            }

                            break;

                        case PDFSAVECANCEL:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Send PDFSAVECANCEL status to the server.");
                            }
                            
                            // The save-cancel, timeout and running statuses are forwarded under
                            // their own text. curTransType, the session files and the signer are
                            // left as they are, so the session stays in progress. A further status
                            // arrives only after a new pipe server is opened, as
                            // SaveSignedDocument and CloseSigningSession do.
                            byte[] saveCancelMessage = GenerateMessage(PDFSAVECANCEL);
                            if(saveCancelMessage != null)
                            {
                                try
                                {
                                    if (_stream != null)
                                    {
                                        _stream.Write(saveCancelMessage);
                                        _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    if(log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send PDFSAVECANCEL status to Server in a given period of time. EXCEPTION = " + ex.Message);
                                    }
                                }
                                saveCancelMessage = null;
                            }
                            else
                            {
                                if(log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Error in generating PDFSAVECANCEL message.");
                                }
                            }

                            break;


                        case MESSAGETIMOUT:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Send MESSAGETIMOUT status to Server.");
                            }
                            
                            // MSGTIMEOUT is passed on to the server unchanged, and the session
                            // stays open just as for PDFSAVECANCEL.
                            byte[] timeoutMessage = GenerateMessage(MESSAGETIMOUT);
                            if(timeoutMessage != null)
                            {
                                try
                                {
                                    if (_stream != null)
                                    {
                                        _stream.Write(timeoutMessage);
                                        _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    if(log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send MESSAGETIMOUT status to Server in a given period of time. EXCEPTION = " + ex.Message);
                                    }
                                }
                                timeoutMessage = null;
                            }
                            else
                            {
                                if(log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Error in generating MESSAGETIMOUT message.");
                                }
                            }

                            break;

                        case MESSAGERUNNING:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Send MESSAGERUNNING status to Server.");
                            }
                            
                            // MSGRUNNING is passed on to the server unchanged. The timer was
                            // already disposed above, so no signing timeout remains after this
                            // interim status.
                            byte[] runningMessage = GenerateMessage(MESSAGERUNNING);
                            if(runningMessage != null)
                            {
                                try
                                {
                                    if (_stream != null)
                                    {
                                        _stream.Write(runningMessage);
                                        _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    if(log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send MESSAGERUNNING status to Server in a given period of time. EXCEPTION = " + ex.Message);
                                    }
                                }
                                runningMessage = null;
                            }
                            else
                            {
                                if(log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Error in generating MESSAGERUNNING message.");
                                }
                            }

                            break;

                        case SECURED:

                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: SECURED received from signing application. Send ERROR status to Server.");
                            }

                            // Close the open forms
                            if (statusForm != null)
                            {
                                statusForm.Close();
                            }

                            statusForm = new frmSubmitStatus();

                            if (IsDedicatedClient == "1")
                            {
                                if (System.Windows.SystemParameters.IsTabletPC)
                                {
                                    statusForm.Status = "Permissions for this document do not support this action. Please return the tablet.";
                                }
                                else
                                {
                                    statusForm.Status = "Permissions for this document do not support this action.";
                                }
                            }
                            else
                            {
                                statusForm.Status = "Permissions for this document do not support this action.";
                            }

                            statusForm.TimeDelay = 3000;

                            statusForm.Show();
                            statusForm.Refresh();
                            statusForm.Close();

                            // The server is told SIGNERROR; the permission detail appears only in
                            // the local status form.
                            byte[] securedErrorMessage = GenerateMessage(PDFSIGNINGERROR);
                            if(securedErrorMessage != null)
                            {
                                try
                                {
                                    if (_stream != null)
                                    {
                                        _stream.Write(securedErrorMessage);
                                        _stream.WriteTimeout = WAIT_FOR_DATA_SENDING;
                                    }
                                }
                                catch(Exception ex)
                                {
                                    if(log.IsDebugEnabled)
                                    {
                                        log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Unable to send the ERROR status to the server in a given period of time. EXCEPTION = " + ex.Message);
                                    }
                                    frmSubmitFailure failureForm = new frmSubmitFailure();

                                    if (IsDedicatedClient == "1")
                                    {
                                        if (System.Windows.SystemParameters.IsTabletPC)
                                        {
                                            failureForm.Status = "Communication failure. Please return the tablet.";
                                        }
                                        else
                                        {
                                            failureForm.Status = "Communication failure.";
                                        }
                                    }
                                    else
                                    {
                                        failureForm.Status = "Communication failure.";
                                    }
                                    failureForm.ShowDialog();

                                }
                                securedErrorMessage = null;
                            }
                            else
                            {
                                if(log.IsDebugEnabled)
                                {
                                    log.Debug("PDFSigningClient :: WaitForConnectionCallBack :: Error in generating ERROR message.");
                                }
                            }

                            // Any status text that matches no case reaches none of these resets,
                            // so nothing is sent and the session state is left as it was.
                            curTransType = TransactionType.None;

                            DeleteTempFiles();

                            if (IsDedicatedClient == "0")
                            {
                                StartHomeScreen(true);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed EndWaitForConnection or pipe read, ends the
                // session as a failure. Nothing is sent to the server, and the same local reset as
                // the terminal branches follows.
                if (submittingForm != null)
                {
                    submittingForm.Close();
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug("WaitForConnectionCallBack EXCEPTION = " + ex.Message);
                }
                curTransType = TransactionType.None;
                DeleteTempFiles();

                UpdateRegistry updatereg = new UpdateRegistry();
                String IsDedicatedClient = updatereg.GetDedicatedOption();

                if (IsDedicatedClient == "0")
                {
                    updatereg.GetDisplayHomeScreen();
                    updatereg.GetHomeScreenMinimizeOption();
                }

                if (IsDedicatedClient == "0")
                {
                    StartHomeScreen(true);
                }
            }
        }

        /// <summary>
        /// Parse the new data read from the stream.
        /// </summary>
        private TransactionType parseNewData(SslStream newStream)
        {
            // This method uses the same framing, header split and ID check as the main loop, but
            // it does not answer valid requests itself. The caller replies on newStream based on
            // the returned type.
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: in parseNewData");
                }

                newStream.ReadTimeout = WAIT_FOR_DATA_RECEIVING;

                MemoryTributary newPDFData = null;

                try
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: parseNewData :: Before calling ReadData");
                    }
                    // ReadData returns the buffer that it also stores in _ms, so _ms and
                    // newPDFData refer to the same data when the header is parsed below. ReadData
                    // also sets _transRunning to true.
                    newPDFData = ReadData(newStream);
                }
                catch (IOException IOEx)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: parseNewData :: EXCEPTION = " + IOEx.Message);
                    }
                    return TransactionType.None;
                }

                if (newPDFData == null)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: parseNewData :: Unable to receive data from Server");
                    }
                    return TransactionType.None;
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: parseNewData :: Before calling GetMessageTypeAndAuthID");
                }
                // Parsing overwrites _messageType, _AuthID and _bytesReceived. The running
                // session's header values are already consumed by this point.
                if (!GetMessageTypeAndAuthID(_ms))
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: parseNewData :: Incorrect message format received from Server. Send UNKNOWNERROR status to Server");
                    }

                    byte[] statuserror = GenerateResponseMessage(UNKNOWNERROR);
                    if (_stream != null)
                    {
                        _stream.Write(statuserror);

                    }

                    if (_bytesReceived != null)
                    {
                        _bytesReceived = null;
                    }

                    return TransactionType.None;
                }

                if (!checkAuthID())
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: parseNewData :: Server authenticationID mismatch with the Client authenticationID. Hence return ClientStatus");
                    }
                    // An ID mismatch is folded into ClientStatus, so the caller answers CLIENTBUSY
                    // rather than an authentication error.
                    return TransactionType.ClientStatus;
                }

                switch (_messageType)
                {
                    case CLIENTSTATUS:
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: parseNewData :: return Transaction type ClientStatus");
                        }
                        return TransactionType.ClientStatus;

                    case TERMINATESIGNINGSESSION:
                        // If request is from the same server then the terminatesigningsession transaction will be sent if not then return a busy status

                        if (_listenerSocket.ServerAddress.ToString() == _serverIPAddress.ToString())
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: parseNewData :: Request received from existing Server connection. Hence return TerminateSigningSession");
                            }
                            // The four session controls share one rule: they are honoured only
                            // while _listenerSocket.ServerAddress matches _serverIPAddress, the
                            // address stored at PUSHPDF.
                            return TransactionType.TerminateSigningSession;
                        }
                        else
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: parseNewData :: Request received from Server other than the existing Server connected for TERMINATESIGNINGSESSION. Hence return ClientStatus");
                            }
                            return TransactionType.ClientStatus;
                        }

                    // Unlike the numeric codes, these four control codes are words, and the same
                    // words are forwarded to the signer over the command pipe.
                    case SAVESIGNEDDOCUMENT:
                        // If request is from the same server then the saveSignedDocument transaction will be sent if not then return a busy status

                        if (_listenerSocket.ServerAddress.ToString() == _serverIPAddress.ToString())
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: parseNewData :: Request received from existing Server connection. Hence return SaveSignedDocument");
                            }
                            return TransactionType.SaveSignedDocument;
                        }
                        else
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: parseNewData :: Request received from Server other than the existing Server connected for SAVESIGNEDDOCUMENT. Hence return ClientStatus");
                            }
                            return TransactionType.ClientStatus;
                        }

                    case RESUMESIGNINGSESSION:
                        // If request is from the same server then the resumeSigningSession transaction will be sent if not then return a busy status

                        if (_listenerSocket.ServerAddress.ToString() == _serverIPAddress.ToString())
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: parseNewData :: Request received from existing Server connection. Hence return ResumeSigningSession");
                            }
                            return TransactionType.ResumeSiginigSession;
                        }
                        else
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: parseNewData :: Request received from Server other than the existing Server connected for RESUMESIGNINGSESSION. Hence return ClientStatus");
                            }
                            return TransactionType.ClientStatus;
                        }

                    case CLOSESIGNINGSESSION:
                        // If request is from the same server then the CloseSigningSession transaction will be sent if not then return a busy status

                        if (_listenerSocket.ServerAddress.ToString() == _serverIPAddress.ToString())
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: parseNewData :: Request received from existing Server connection. Hence return CloseSigningSession");
                            }
                            return TransactionType.CloseSigningSession;
                        }
                        else
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: parseNewData :: Request received from Server other than the existing Server connected for CLOSESIGNINGSESSION. Hence return ClientStatus");
                            }
                            return TransactionType.ClientStatus;
                        }

                    default:
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: parseNewData :: Transaction type other than the Client checks");
                        }
                        // Other covers PUSHPDF, PROCEEDFORSIGNING, the home-screen codes and
                        // unknown codes, all refused by the caller while a session runs.
                        return TransactionType.Other;
                }
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: parseNewData :: EXCEPTION = " + ex.Message);
                }
            }
            if (log.IsDebugEnabled)
            {
                log.Debug("PDFSigningClient :: parseNewData :: return Transaction type None");
            }
            // Reached only after an exception inside the try, which the caller then treats like a
            // failed read.
            return TransactionType.None;
        }

        /// <summary>
        /// This method will read the pdf file data
        /// </summary>
        private bool ReadPDFData()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: in ReadPDFData");
                }
                // _bytesReceived must hold the payload left by GetMessageTypeAndAuthID for the
                // current PUSHPDF frame.
                if (_bytesReceived == null)
                {

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ReadPDFData :: PDF data received from Server is empty. Hence return false.");
                    }
                    return false;
                }
                // _ms still holds the raw frame from ReadData. It is closed and replaced to
                // collect only the binary part after the third '~'.
                if (_ms != null)
                {
                    _ms.Close();
                }
                _ms = new MemoryTributary();

                // Header = (clientactiontype, filename, nameofservermachine)
                // clientActionType: DONE, CANCEL etc.,
                // fileName: .pdf / .xml
                // serverName: Machine of the server

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ReadPDFData :: Start reading PDF data");
                }
                // The three header fields are reset so that values from a previous push cannot
                // survive a malformed header.
                _clientAction = string.Empty;
                _pdfFileName = string.Empty;

                _serverMachineName = String.Empty;

                // Splits action~fileName~serverName~binary. Each name loop re-decodes its field
                // from the start on every byte, so it ends holding the whole field. Reaching the
                // third '~' copies the rest to _ms and sets all indices to the length to leave the
                // nested loops. For example, "A~doc.pdf~host~" followed by binary data gives
                // action A, file doc.pdf and server host. A tilde inside the binary part does no
                // harm, because scanning stops at the third one.
                for (int i = 0; i < _bytesReceived.Length; i++)
                {
                    if (System.Text.Encoding.UTF8.GetString(_bytesReceived, i, 1) != "~")
                    {
                        _clientAction += System.Text.Encoding.UTF8.GetString(_bytesReceived, i, 1);
                    }
                    else
                    {
                        i++;
                        for (int j = i; j < _bytesReceived.Length; j++)
                        {
                            if (System.Text.Encoding.UTF8.GetString(_bytesReceived, j, 1) != "~")
                            {
                                _pdfFileName = System.Text.Encoding.UTF8.GetString(_bytesReceived, i, j - i + 1);
                            }
                            else
                            {
                                j++;
                                for (int k = j; k < _bytesReceived.Length; k++)
                                {
                                    if (System.Text.Encoding.UTF8.GetString(_bytesReceived, k, 1) != "~")
                                    {
                                        _serverMachineName = System.Text.Encoding.UTF8.GetString(_bytesReceived, j, k - j + 1);
                                    }
                                    else
                                    {
                                        k++;
                                        _ms.Write(_bytesReceived, k, _bytesReceived.Length - k);

                                        k = j = i = _bytesReceived.Length;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }


                // Fewer than three tildes, or nothing after the third one, leaves _ms empty. In
                // that case no files are written and the method returns false.
                if (_ms.Length > 0)
                {
                    /**
                     * Format of the received data:
                     * Parameter file | PDF file size | PDF file
                     **/

                    _bytesReceived = null;
                    // The payload is now the binary part alone: a 4-byte XML length, the XML, a
                    // 4-byte PDF length, then the PDF.
                    _bytesReceived = _ms.ToArray();
                    if (_ms != null)
                    {
                        _ms.Close();
                    }

                    // Get the parameter file
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ReadPDFData :: Get the parameter file data");
                    }
                    byte[] fileDataLen = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        fileDataLen[i] = _bytesReceived[i];
                    }

                    // For example, an XML length of 300 puts the XML at offsets 4 to 303, the PDF
                    // length at 304 to 307 and the PDF from offset 308.
                    Int32 paramFileSize = BitConverter.ToInt32(fileDataLen, 0);

                    // A negative length throws when the array is allocated. A length beyond the
                    // data throws in the copy loop. Both reach the catch and return false.
                    byte[] paramFileData = new byte[paramFileSize];

      

                    int k1 = 0;
                    for (int i = 4; i < (paramFileSize + 4); i++)
                    {
                        paramFileData[k1] = _bytesReceived[i];

                        k1++;
                    }

                    // Wait for the data is completely written on the disk
                    System.Threading.Thread.Sleep(2000);

                    // Files go into a folder named after the PDF without its extension. For
                    // example, doc.pdf gives <_filePath>\doc\doc.xml and <_filePath>\doc\doc.pdf.
                    // ProceedForSigning, the message builders and UpdateParameterFile rebuild this
                    // path from _pdfFileName the same way.
                    string FileName = Path.GetFileNameWithoutExtension(_pdfFileName);

                    string pdFilePath = _filePath + "\\" + FileName;

                    if (!Directory.Exists(pdFilePath))
                    {
                        Directory.CreateDirectory(pdFilePath);
                    }


                    // Saves the parameter file
                    FileStream paramFileStream = new FileStream(pdFilePath + "\\" + FileName + ".xml", FileMode.Create);
                    // The folder was created just above if missing, and FileMode.Create overwrites
                    // an existing file of the same name.
                    paramFileStream.Write(paramFileData, 0, paramFileData.Length);
                    paramFileStream.Flush();
                    paramFileStream.Close();

                    if (File.Exists(pdFilePath + "\\" + FileName + ".xml"))
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadPDFData :: " + FileName + ".xml file created successfully.");
                        }
                    }



                    // Get the PDF file
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ReadPDFData :: Get PDF file data");
                    }
                    // Get the length
                    fileDataLen = new byte[4];
                    k1 = 0;
                    for (int i = (paramFileSize + 4); i < (paramFileSize + 8); i++)
                    {
                        fileDataLen[k1] = _bytesReceived[i];
                        k1++;
                    }
                    _pdfFileDataLen = 0;
                    // The PDF length is also kept in _pdfFileDataLen because the PUSHPDF
                    // acknowledgement text reports it.
                    _pdfFileDataLen = BitConverter.ToInt32(fileDataLen, 0);

                    // Get the data
                    byte[] pdfFileData = new byte[_pdfFileDataLen];
                    k1 = 0;
                    // For example, an XML length of 300 and a PDF length of 5000 copy offsets 308
                    // to 5307.
                    for (int i = (paramFileSize + 8); i < (_pdfFileDataLen + paramFileSize + 8); i++)
                    {
                        pdfFileData[k1] = _bytesReceived[i];

                        k1++;
                    }

                    // Saves the PDF File
                    FileStream pdfFileStream = new FileStream(pdFilePath + "\\" + FileName + ".pdf", FileMode.Create);
                    pdfFileStream.Write(pdfFileData, 0, pdfFileData.Length);
                    pdfFileStream.Flush();
                    pdfFileStream.Close();

                    if (File.Exists(pdFilePath + "\\" + FileName + ".pdf"))
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadPDFData :: " + FileName + ".pdf file created successfully.");
                        }
                    }

                    // ParameterSchema.xml is an empty template. UpdateParameterFile fills in its
                    // name and size before GeneratePDFData or GenerateEmptyPDFData reads it back.
                    bool paramFileSchemaStatus = CreateParameterFileSchema();

                    if (!paramFileSchemaStatus)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadPDFData :: ERROR in creating ParameterSchema.xml file.");
                        }
                        if (_bytesReceived != null)
                        {
                            _bytesReceived = null;
                        }
                        if (paramFileData != null)
                        {
                            paramFileData = null;
                        }
                        if (pdfFileData != null)
                        {
                            pdfFileData = null;
                        }

                        return false;
                    }
                    else
                    {
                        if (File.Exists(pdFilePath + "\\ParameterSchema.xml"))
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.Debug("PDFSigningClient :: ReadPDFData :: ParameterSchema.xml file created successfully.");
                            }
                        }
                    }

                    // Clear the memory
                    if (_bytesReceived != null)
                    {
                        _bytesReceived = null;
                    }
                    if (paramFileData != null)
                    {
                        paramFileData = null;
                    }
                    if (pdfFileData != null)
                    {
                        pdfFileData = null;
                    }
                }
                else
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ReadPDFData :: parameter file data and PDF file data are empty");
                    }
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ReadPDFData :: EXCEPTION = " + ex.Message);
                }
                _transRunning = false;
                // The busy flag is cleared here as well, since an exception can stop the parse
                // partway.
                return false;
            }
        }
        
        /// <summary>
        /// This method will read the homeScreen data
        /// </summary>
        private bool ReadHomeScreenData()
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("PDFSigningClient :: in ReadHomeScreenData");
            }
            // Returns true only when the settings were applied and, for display types "1" and "2",
            // the media files were stored. Any exception, including a non-numeric width, gives
            // false.
            try
            {
                if (_bytesReceived == null)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ReadHomeScreenData :: HomeScreen data is empty");
                    }
                    return false;
                }

                // The order of these variables is the order of the six '~'-terminated text fields
                // that come before the binary media block.
                String ScrollBarOption = string.Empty;
                String ScrollBarWidth = string.Empty;
                String DisplayType = string.Empty;
                String TimeSpan = string.Empty;
                String Password = string.Empty;
                String HomescreenFileName = string.Empty;

                if (_ms != null)
                {
                    _ms.Close();
                }
                // _ms is replaced with an empty buffer that collects only the bytes after the
                // sixth '~'.
                _ms = new MemoryTributary();

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ReadHomeScreenData ::  Before getting displaytype, timespan, password, homescreen file name");
                }

                // Uses the same splitting scheme as ReadPDFData, six levels deep, but each field
                // is appended byte by byte. If any tilde is missing, _ms stays empty and the
                // method returns false before any process is killed or setting changed.
                for (int i = 0; i < _bytesReceived.Length; i++)
                {
                    if (System.Text.Encoding.UTF8.GetString(_bytesReceived, i, 1) != "~")
                    {
                        ScrollBarOption += System.Text.Encoding.UTF8.GetString(_bytesReceived, i, 1);
                    }
                    else
                    {
                        i++;
                        for (int j = i; j < _bytesReceived.Length; j++)
                        {
                            if (System.Text.Encoding.UTF8.GetString(_bytesReceived, j, 1) != "~")
                            {
                                ScrollBarWidth += System.Text.Encoding.UTF8.GetString(_bytesReceived, j, 1);
                            }
                            else
                            {
                                j++;
                                for (int k = j; k < _bytesReceived.Length; k++)
                                {
                                    if (System.Text.Encoding.UTF8.GetString(_bytesReceived, k, 1) != "~")
                                    {
                                        DisplayType += System.Text.Encoding.UTF8.GetString(_bytesReceived, k, 1);
                                    }
                                    else
                                    {
                                        k++;
                                        for (int l = k; l < _bytesReceived.Length; l++)
                                        {
                                            if (System.Text.Encoding.UTF8.GetString(_bytesReceived, l, 1) != "~")
                                            {
                                                TimeSpan += System.Text.Encoding.UTF8.GetString(_bytesReceived, l, 1);
                                            }
                                            else
                                            {
                                                l++;
                                                for (int m = l; m < _bytesReceived.Length; m++)
                                                {
                                                    if (System.Text.Encoding.UTF8.GetString(_bytesReceived, m, 1) != "~")
                                                    {
                                                        Password += System.Text.Encoding.UTF8.GetString(_bytesReceived, m, 1);
                                                    }
                                                    else
                                                    {
                                                        m++;
                                                        for (int n = m; n < _bytesReceived.Length; n++)
                                                        {
                                                            if (System.Text.Encoding.UTF8.GetString(_bytesReceived, n, 1) != "~")
                                                            {
                                                                HomescreenFileName += System.Text.Encoding.UTF8.GetString(_bytesReceived, n, 1);
                                                            }
                                                            else
                                                            {
                                                                n++;

                                                                _ms.Write(_bytesReceived, n, _bytesReceived.Length - n);

                                                                n = m = l = k = j = i = _bytesReceived.Length;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                if (_bytesReceived != null)
                {
                    _bytesReceived = null;
                }

                if (_ms.Length > 0)
                {
                    // Running home-screen processes are killed before their settings and media
                    // change, and a one-second pause follows.
                    Process[] p1 = Process.GetProcessesByName("ixsaLiaProClientHomeScreen");
                    foreach (Process process in p1)
                    {
                        process.Kill();
                    }

                    System.Threading.Thread.Sleep(1000);

                    UpdateRegistry ur = new UpdateRegistry();

                    // Each empty field leaves its stored setting untouched, so a frame can update
                    // a single option.
                    if (ScrollBarOption != string.Empty)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadHomeScreenData :: Scroll Bar Option received from Administrator = " + ScrollBarOption);
                        }
                        ur.SetScrollBarOption(ScrollBarOption);
                    }

                    if (ScrollBarWidth != string.Empty)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadHomeScreenData :: Scroll Bar Width received from Administrator = " + ScrollBarWidth);
                        }
                        // The width is stored multiplied by 15 and negated; for example, "4"
                        // becomes "-60". A non-numeric width throws FormatException, which is
                        // caught as a failure after the processes were already killed.
                        Int32 sbWidth = Convert.ToInt32(ScrollBarWidth);
                        String sbWidth1 = (sbWidth * 15).ToString();
                        sbWidth1 = "-" + sbWidth1;
                        ur.SetScrollBarWidth(sbWidth1);
                    }

                    if (DisplayType != string.Empty)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadHomeScreenData :: Display type received from Administrator = " + DisplayType);
                        }
                        ur.SetDisplayType(DisplayType);
                    }

                    // A time span of "0" is treated like an empty one and is not stored.
                    if (TimeSpan != string.Empty && TimeSpan != "0")
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadHomeScreenData :: TimeSpan received from Administrator = " + TimeSpan);
                        }
                        ur.SetTimeSpan(TimeSpan);
                    }

                    if (Password != string.Empty)
                    {
                        ur.SetPassword(Password);
                    }

                    // Display type "0" needs no media, so success is reported without touching the
                    // image or video folders. Any values other than "0", "1" and "2" leave sPath
                    // empty and return false.
                    if (DisplayType == "0")
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadHomeScreenData :: Display type Information screen received");
                        }

                        if (_ms != null)
                        {
                            _ms.Close();
                        }

                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: Out ReadHomeScreenData");
                        }
                        return true;
                    }

                    String sPath = string.Empty;

                    //based on display type get the image or video path from the registry
                    if (DisplayType == "1")
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadHomeScreenData :: Display type Images received");
                        }
                        // The target folder comes from UpdateRegistry, not from the message, so
                        // the server cannot choose where media is written.
                        sPath = ur.GetImagePath();
                    }
                    else if (DisplayType == "2")
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadHomeScreenData :: Display type video received");
                        }
                        sPath = ur.GetVideoPath();
                    }

                    // If value is Null then return false

                    if (string.IsNullOrEmpty(sPath))
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadHomeScreenData :: Unable to get the Image/Video path from the registry.");
                        }

                        if (_ms != null)
                        {
                            _ms.Close();
                        }
                        return false;
                    }

                    //delete the image/video files in the folder
                    if (DisplayType == "1")
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadHomeScreenData :: Before deleting existing image files from the image folder.");
                        }

                        // Every file in the folder is deleted before the new set is written. On
                        // success the folder therefore holds only the files from this message.
                        foreach (System.String homeScreenFile in Directory.GetFiles(sPath))
                        {
                            File.Delete(homeScreenFile);
                        }
                    }
                    else if (DisplayType == "2")
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: ReadHomeScreenData :: Before deleting existing video files from the video folder.");
                        }

                        foreach (System.String homeScreenFile in Directory.GetFiles(sPath))
                        {
                            File.Delete(homeScreenFile);
                        }
                    }

                    //store the image/video files
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ReadHomeScreenData :: Before calling StoreHomeScreen");
                    }
                    // HomescreenFileName, the sixth field, is passed as the number of media
                    // records to read from the block.
                    bool homeScreenStored = StoreHomeScreen(HomescreenFileName, sPath);
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ReadHomeScreenData :: After calling StoreHomeScreen");
                    }

                    // _displayVideoPlayerBar is set by StoreHomeScreen from the last byte of the
                    // media block. It keeps its value from an earlier call if no record was read.
                    if (_displayVideoPlayerBar != string.Empty)
                    {
                        ur.SetVideoBarDisplay(_displayVideoPlayerBar);
                    }

                    if (_ms != null)
                    {
                        _ms.Close();
                    }

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: Out ReadHomeScreenData");
                    }
                    return homeScreenStored;
                }
                else
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("ReadHomeScreenData :: Unable to receive the home screen data");
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("ReadHomeScreenData :: EXCEPTION = " + ex.Message);
                }

                return false;

            }
        }

        /// <summary>
        /// This method will store the home screen related images/videos into the image/video folder.
        /// </summary>
        private bool StoreHomeScreen(String noOfScreens, String homeScreenPath)
        {
            // Reads the binary media block from _ms and writes one file per record into
            // homeScreenPath. It returns false if the block is empty or any exception occurs;
            // files written before the failure stay on disk.
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: in StoreHomeScreen");
                }

                if (_ms.Length > 0)
                {
                    if (_bytesReceived != null)
                    {
                        _bytesReceived = null;
                    }
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: StoreHomeScreen :: Before getting buffer");
                    }

                    // The media block moves from _ms into _bytesReceived, and _ms is replaced with
                    // an empty buffer for per-file use.
                    _bytesReceived = _ms.ToArray();
                    if (_ms != null)
                    {
                        _ms.Close();
                        _ms = new MemoryTributary();
                    }

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: StoreHomeScreen :: Before getting number of screens");
                    }

                    // A non-numeric count throws and the method returns false. A count of 0 writes
                    // nothing and returns true.
                    int nofscrns = Convert.ToInt32(noOfScreens);
                    String tmpfilename = string.Empty;
                    int k = 0;
                    int kk = 0;

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: StoreHomeScreen :: Before getting home screen data");
                    }

                    // Each record is 4 bytes stepped over, a 4-byte name length, the UTF-8 name, a
                    // 4-byte content length, then the content; k is the running offset. For
                    // example, a record with a 9-byte name and 2000 bytes of content spans
                    // 4+4+9+4+2000 = 2021 bytes, so the next record starts 2021 bytes later.
                    for (int i = 0; i < nofscrns; i++)
                    {
                        byte[] DSize = new byte[4];
                        int l1 = k;
                        kk = 0;
                        // This loop only moves k past four bytes. DSize is replaced on the next
                        // line, so the bytes copied here are not used.
                        for (int l = 0; l < 4; l++)
                        {
                            DSize[kk] = _bytesReceived[l];
                            kk++;
                            k++;
                        }
                        l1 = k;

                        DSize = new byte[4];
                        kk = 0;
                        for (int l = k; l < l1 + 4; l++)
                        {
                            DSize[kk] = _bytesReceived[l];
                            kk++;
                            k++;
                        }

                        //File Name length
                        Int32 lSize = BitConverter.ToInt32(DSize, 0);


                        //File Name
                        byte[] FName = new byte[lSize];
                        kk = 0;
                        l1 = k;
                        for (int l = k; l < lSize + l1; l++)
                        {
                            FName[kk] = _bytesReceived[l];
                            kk++;
                            k++;
                        }
                        // The name is resolved inside homeScreenPath by GetPathInFolder, which
                        // throws for a name that leads outside it.
                        tmpfilename = System.Text.Encoding.UTF8.GetString(FName);

                        l1 = k;
                        byte[] lastmdatefsize = new byte[4];
                        kk = 0;
                        for (int l = k; l < l1 + 4; l++)
                        {
                            lastmdatefsize[kk] = _bytesReceived[l];
                            kk++;
                            k++;
                        }
                        // Content length in BitConverter's byte order. A length that runs past the
                        // block throws IndexOutOfRangeException in the copy loop and ends the
                        // method with false.
                        Int32 lmfsize = BitConverter.ToInt32(lastmdatefsize, 0);

                        byte[] lmdateFNameBuff = new byte[lmfsize];
                        l1 = k;
                        kk = 0;
                        for (int l = k; l < lmfsize + l1; l++)
                        {
                            lmdateFNameBuff[kk] = _bytesReceived[l];
                            kk++;
                            k++;
                        }

                        if (_ms != null)
                        {
                            _ms.Close();
                            _ms = new MemoryTributary();
                        }

                        // Zero-length content leaves _ms empty, so no file is created for that
                        // record.
                        _ms.Write(lmdateFNameBuff, 0, lmdateFNameBuff.Length);
                        if (_ms.Length > 0)
                        {
                            FileStream newStream1 = new FileStream(GetPathInFolder(homeScreenPath, tmpfilename), FileMode.Create);
                            newStream1.Write(_ms.ToArray(), 0, (int)_ms.Length);
                            newStream1.Flush();
                            newStream1.Close();
                        }



                        _displayVideoPlayerBar = string.Empty;

                        // Set on every pass, but always from the final byte of the whole block, so
                        // the flag is the block's last byte however many records there are.
                        _displayVideoPlayerBar = System.Text.Encoding.UTF8.GetString(_bytesReceived, _bytesReceived.Length - 1, 1);

                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: StoreHomeScreen :: Video Player Bar option = " + _displayVideoPlayerBar);
                        }

                    }
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: StoreHomeScreen :: After getting home screen data");
                    }

                }
                else
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: StoreHomeScreen :: Unable to receive home screen data");
                    }
                    return false;
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: Out StoreHomeScreen");
                }

                return true;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: StoreHomeScreen :: EXCEPTION = " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// This method returns the full path of a file inside the given folder.
        /// </summary>
        private static String GetPathInFolder(String folder, String fileName)
        {
            // The base is normalised to end in exactly one separator, so a sibling folder such as
            // Images2 cannot pass the prefix test meant for Images.
            String baseFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, and an absolute fileName replaces the base in
            // Combine; either result is checked below. For example, folder C:\Data\Images with
            // name ..\x.jpg gives C:\Data\x.jpg, which fails the check.
            String fullPath = Path.GetFullPath(Path.Combine(baseFolder, fileName));
            // The comparison ignores case, matching how Windows compares paths.
            if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                // Callers see this through their own catch; StoreHomeScreen turns it into false.
                throw new IOException("File name " + fileName + " is outside the home screen folder.");
            }
            return fullPath;
        }

        /// <summary>
        /// This method will Terminate the HOme screen in the Client
        /// </summary>
        private int TerminateHomeScreen()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: in TerminateHomeScreen");
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: TerminateHomeScreen :: Check for Home screen application");
                }

                // Check for the home screen in client..  If running kill else return error
                if (Process.GetProcessesByName("ixsaLiaProClientHomeScreen").Length > 0)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: TerminateHomeScreen :: Before terminating Home screen application");
                    }

                    // Close the screen saver application
                    Process[] p = Process.GetProcessesByName("ixsaLiaProClientHomeScreen");
                    // An exception from Kill goes to the outer catch and gives result 1.
                    foreach (Process process in p)
                    {
                        process.Kill();
                    }

                    try
                    {
                        // After the kill, a helper executable beside the entry assembly is started
                        // if it exists. A failure there is only logged and does not change the
                        // result 0.
                        String ApplicationPath = Assembly.GetEntryAssembly().Location;
                        ApplicationPath = System.IO.Path.GetDirectoryName(ApplicationPath);
                        ApplicationPath = System.IO.Path.Combine(ApplicationPath, "StartWindowsClient.exe");

                        if (File.Exists(ApplicationPath))
                        {
                            Process newProcess = new Process();
                            newProcess.StartInfo.FileName = ApplicationPath;
                            newProcess.StartInfo.UseShellExecute = true;
                            newProcess.Start();
                        }



                    }
                    catch (Exception ex)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("PDFSigningClient :: TerminateHomeScreen :: EXCEPTION1 = " + ex.Message);
                        }


                    }

                }
                else
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: TerminateHomeScreen :: Home Screen application is not running in the Client");
                    }

                    // 2 means nothing was running, which the caller reports as
                    // HOMESCREENNOTRUNNING.
                    return 2;
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: Out TerminateHomeScreen");
                }

                return 0;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: TerminateHomeScreen :: EXCEPTION = " + ex.Message);
                }
                return 1;
            }
        }

        /// <summary>
        /// This method will terminate the signing session in the Client
        /// </summary>
        private int TerminateSigningSession()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: In TerminateSigningSession");
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: TerminateSigningSession :: Check for Signer application is running");
                }

                // Check for IXSALIA Signer in client..  If running kill else return error
                if (Process.GetProcessesByName("ixsaLia Signer").Length > 0)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: TerminateSigningSession :: Before terminating Signer application");
                    }

                    // Close the signer application
                    Process[] p = Process.GetProcessesByName("ixsaLia Signer");
                    // Every process with the signer's name is killed, whichever session started
                    // it.
                    foreach (Process process in p)
                    {
                        process.Kill();
                    }

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: TerminateSigningSession :: Before Starting Home Screen");
                    }

                    // The home screen comes back only when the dedicated option reads "0".
                    UpdateRegistry updatereg = new UpdateRegistry();
                    String IsDedicatedClient = updatereg.GetDedicatedOption();

                    if (IsDedicatedClient == "0")
                    {
                        updatereg.GetDisplayHomeScreen();
                    }

                    if (IsDedicatedClient == "0")
                    {
                        StartHomeScreen(true);
                    }
                }
                else
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: TerminateSigningSession :: Signer application is not running in the Client");
                    }

                    // The callers map 0, 1 and 2 to the success, failure and not-running status
                    // constants.
                    return 2;
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: Out TerminateSigningSession");
                }

                return 0;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: TerminateSigningSession :: EXCEPTION = " + ex.Message);
                }
                return 1;
            }
        }

        /// <summary>
        /// This method checks if the signing session is running or not, if it is running then sends the save signed document request to the ixsalia signer
        /// application.
        /// </summary>
        private bool SaveSignedDocument()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: In SaveSignedDocument");
                }

                // The status pipe server is opened before the command is sent, so the signer's
                // reply to the save has a listener. -1 is
                // NamedPipeServerStream.MaxAllowedServerInstances, so more than one server with
                // this name can wait at once.
                NamedPipeServerStream pipeServer = new NamedPipeServerStream("ixsaLiaNPIPE", PipeDirection.In, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: CloseSigningSession :: Before calling BeginWaitForConnection for ixsaLiaNPIPE object");
                }

                // Wait for a connection
                pipeServer.BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallBack), pipeServer);

                NamedPipeClientStream pipeClient = null;
                try
                {
                    // Commands travel the other way, on a second pipe where this process is the
                    // client. Both pipes are on the local machine (".").
                    pipeClient = new NamedPipeClientStream(".", "ixsaLiaNPIPE2", PipeDirection.Out, PipeOptions.Asynchronous);

                    // Waits up to 10 seconds for the signer's command pipe. A TimeoutException is
                    // the expected failure when no signer is listening.
                    pipeClient.Connect(10000);

                    // The command is plain UTF-8 text with no length prefix, unlike the TCP
                    // frames.
                    byte[] indata = Encoding.UTF8.GetBytes(SAVESIGNEDDOCUMENT);

                    // AsyncSend completes the write, waits for the reader and closes the client
                    // pipe when the write finishes.
                    pipeClient.BeginWrite(indata, 0, indata.Length, new AsyncCallback(AsyncSend), pipeClient);

                    // Returns only after a half-second pause. A true result means the pipe
                    // connected and the write began, not that the signer acted on it.
                    System.Threading.Thread.Sleep(500);
                }
                catch (TimeoutException eTimeout)
                {

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigingClient :: SaveSignedDocument :: NamedPipe EXCEPTION = " + eTimeout.Message);
                    }
                    if (pipeClient.IsConnected)
                    {
                        pipeClient.Flush();
                        pipeClient.Close();
                        pipeClient.Dispose();
                    }
                    return false;
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: Out SaveSignedDocument");
                }

                return true;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: SaveSignedDocument :: Exception = " + ex.Message);
                }
                // Any other exception, such as a failure to create the pipe server, gives false.
                // The caller then sends SAVESIGNEDDOCFAIL.
                return false;
            }


        }

        /// <summary>
        /// This method checks if the signing session is running or not, if it is running then sends the resume signing session request to the ixsalia signer
        /// application.
        /// </summary>
        private bool ResumeSigningSession()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: In ResumeSigningSession");
                }

                NamedPipeClientStream pipeClient = null;
                try
                {
                    // Unlike save and close, no status pipe is opened here, so no
                    // WaitForConnectionCallBack follows a resume.
                    pipeClient = new NamedPipeClientStream(".", "ixsaLiaNPIPE2", PipeDirection.Out, PipeOptions.Asynchronous);

                    pipeClient.Connect(10000);

                    byte[] indata = Encoding.UTF8.GetBytes(RESUMESIGNINGSESSION);

                    pipeClient.BeginWrite(indata, 0, indata.Length, new AsyncCallback(AsyncSend), pipeClient);

                    System.Threading.Thread.Sleep(500);
                }
                catch (TimeoutException eTimeout)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigingClient :: ResumeSigningSession :: NamedPipe EXCEPTION = " + eTimeout.Message);
                    }
                    if (pipeClient.IsConnected)
                    {
                        pipeClient.Flush();
                        pipeClient.Close();
                        pipeClient.Dispose();
                    }
                    return false;
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: Out ResumeSigningSession");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: ResumeSigningSession :: Exception = " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// This method checks if the signing session is running or not, if it is running then sends the close signing session request to the ixsalia signer
        /// application.
        /// </summary>
        private bool CloseSigningSession()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: In CloseSigningSession");
                }

                NamedPipeServerStream pipeServer = null;

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: CloseSigningSession :: Before creating ixsaLiaNPIPE object");
                }
                // A new pipe server is needed because WaitForConnectionCallBack closed the
                // previous one after reading a status.
                pipeServer = new NamedPipeServerStream("ixsaLiaNPIPE", PipeDirection.In, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: CloseSigningSession :: Before calling BeginWaitForConnection for ixsaLiaNPIPE object");
                }

                // Wait for a connection
                pipeServer.BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallBack), pipeServer);

                NamedPipeClientStream pipeClient = null;
                try
                {
                    pipeClient = new NamedPipeClientStream(".", "ixsaLiaNPIPE2", PipeDirection.Out, PipeOptions.Asynchronous);

                    pipeClient.Connect(10000);

                    // The close command is the word CLOSESIGNINGSESSION, the same text as the
                    // server's message type.
                    byte[] indata = Encoding.UTF8.GetBytes(CLOSESIGNINGSESSION);

                    pipeClient.BeginWrite(indata, 0, indata.Length, new AsyncCallback(AsyncSend), pipeClient);

                    System.Threading.Thread.Sleep(500);
                }
                catch (TimeoutException eTimeout)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigingClient :: CloseSigningSession :: NamedPipe EXCEPTION = " + eTimeout.Message);
                    }
                    if (pipeClient.IsConnected)
                    {
                        pipeClient.Flush();
                        pipeClient.Close();
                        pipeClient.Dispose();
                    }
                    return false;
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: Out CloseSigningSession");
                }
                return true;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: CloseSigningSession :: Exception = " + ex.Message);
                }
                return false;
            }
        }

        

        private void AsyncSend(IAsyncResult iar)
        {
            try
            {
                // AsyncState is the client pipe passed to BeginWrite by the three command senders.
                NamedPipeClientStream pipeClient = (NamedPipeClientStream)iar.AsyncState;

                // Take the pointer forward
                pipeClient.EndWrite(iar);
                pipeClient.Flush();
                // WaitForPipeDrain blocks until the signer has read every byte, so Close cannot
                // drop a command that is still unread.
                pipeClient.WaitForPipeDrain();

                // Get the namedpipe out of session
                pipeClient.Close();
                // Errors in completing the write are only logged; the sender has already returned
                // true.
                pipeClient.Dispose();
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigingClient :: AsynSend :: EXCEPTION = " + ex.Message);
                }
            }
        }

        private bool GetMessageTypeAndAuthID(MemoryTributary ms)
        {
            try
            {
                // A null buffer, from a failed read, is reported as a malformed frame.
                if (ms == null)
                {
                    return false;
                }

                _bytesReceived = null;
                // The whole frame body is copied out and the passed buffer is then closed. After
                // this call, _ms in the main loop and in parseNewData is no longer usable.
                _bytesReceived = ms.ToArray();
                if (ms != null)
                {
                    ms.Close();
                    ms = null;
                }
                // ms is rebound to a fresh buffer that collects only the payload; the caller's
                // reference still points at the closed one.
                ms = new MemoryTributary();

                _messageType = string.Empty;
                _AuthID = string.Empty;

                // For example, the body "2~abc~xyz" gives _messageType "2", _AuthID "abc" and
                // _bytesReceived "xyz". Each byte is decoded on its own, so the type and ID are
                // expected to be single-byte characters.
                for (int i = 0; i < _bytesReceived.Length; i++)
                {
                    if (System.Text.Encoding.UTF8.GetString(_bytesReceived, i, 1) != "~")
                    {
                        _messageType += System.Text.Encoding.UTF8.GetString(_bytesReceived, i, 1);
                    }
                    else
                    {
                        i++;
                        for (int j = i; j < _bytesReceived.Length; j++)
                        {
                            if (System.Text.Encoding.UTF8.GetString(_bytesReceived, j, 1) != "~")
                            {
                                _AuthID += System.Text.Encoding.UTF8.GetString(_bytesReceived, j, 1);
                            }
                            else
                            {
                                j++;
                                ms.Write(_bytesReceived, j, _bytesReceived.Length - j);

                                i = _bytesReceived.Length;
                                break;
                            }
                        }
                    }
                }

                // With no second '~', or nothing after it, the method returns false and
                // _bytesReceived keeps the whole body.
                if (ms.Length > 0)
                {
                    if (_bytesReceived != null)
                    {
                        _bytesReceived = null;
                    }
                    _bytesReceived = ms.ToArray();
                    if (ms != null)
                    {
                        ms.Close();
                    }
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GetMessageTypeAndAuthID :: EXCEPTION = " + ex.Message);
                }
                if (ms != null)
                {
                    ms.Close();
                }

                return false;
            }
        }
        
       
        /// <summary>
        /// This method will convert message stream to byte stream
        /// </summary>
        private MemoryTributary ReadData(SslStream strm)
        {
            // _transRunning goes true first, so a connection that arrives while this read blocks
            // is answered busy.
            _transRunning = true;
            if (_ms != null)
            {
                _ms.Close();
            }
            // A fresh buffer per message means that bytes from an earlier frame are never mixed
            // into this one.
            _ms = new MemoryTributary();
            strm.ReadTimeout = WAIT_FOR_DATA_RECEIVING;

            byte[] Data = null;
            
            try
            {
                
                // Read the DataLength
                _bufferRead = null;
                _bufferRead = new byte[50];
                int lenRead = 0;
                // The prefix is read one byte at a time, so a length split across reads is still
                // assembled. A stream that ends before four bytes returns null.
                while (lenRead < 4)
                {
                    byte[] tmpBuff = new byte[1];
                    if(strm.Read(tmpBuff,0,1) == 1)
                    {
                        _bufferRead[lenRead] = tmpBuff[0];
                        lenRead ++;
                    }
                    else
                    {
                        break;
                    }
                }
                if (lenRead < 4)
                {
                    if (_bufferRead != null)
                    {
                        _bufferRead = null;
                    }
                    _ms = null;
                    return _ms;
                }
                // The length is in BitConverter's byte order; for example, the bytes 10 00 00 00
                // give 16 on a little-endian machine.
                Int32 dataLength = BitConverter.ToInt32(_bufferRead, 0);
                if (_bufferRead != null)
                {
                    _bufferRead = null;
                }

                // check if the PDF Data is 0
                if (dataLength == 0)
                {
                    // A zero length is treated like no data and returns null.
                    _ms = null;
                    return _ms;
                }

                // read the PDF Data
                lenRead = -1;
                int dataRead = 0;

                // Reads in 16 KB chunks until at least dataLength bytes are buffered. For example,
                // a 40000-byte message takes three or more reads, such as 16384, 16384 and 7232.
                Data = new byte[16384];
                while (dataRead < dataLength)
                {
                    lenRead = strm.Read(Data, 0, Data.Length);
                    if (lenRead <= 0)
                    {
                        // A stream that ends mid-message drops the partial data and returns null.
                        _ms = null;
                        break;
                    }

                    _ms.Write(Data, 0, lenRead);

                    dataRead += lenRead;
                }
                if (Data != null)
                {
                    Data = null;
                }
                return _ms;
            }
            catch (IOException IOEx)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ReadData :: EXCEPTION = " + IOEx.Message);
                }
                if (Data != null)
                {
                    Data = null;
                }
                if (_bufferRead != null)
                {
                _bufferRead = null;
                }
                // An IOException, including a ReadTimeout expiry, returns null and clears the busy
                // flag.
                _ms = null;
                _transRunning = false;
                return _ms;
            }
        }

        private bool ProceedForSigning(SslStream strm)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("PDFSigningClient :: in ProceedForSigning");
            }

            //Kill the Screen Saver
            NamedPipeServerStream pipeServer = null;
            try
            {
                // The home screen and any signer left from before are killed so that only the new
                // signer runs.
                if (Process.GetProcessesByName("ixsaLiaProClientHomeScreen").Length > 0)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ProceedForSigning :: Before terminating Home Screen application");
                    }

                    // Close the screen saver application
                    Process[] p = Process.GetProcessesByName("ixsaLiaProClientHomeScreen");
                    foreach (Process process in p)
                    {
                        process.Kill();
                    }
                }

                if (Process.GetProcessesByName("ixsaLia Signer").Length > 0)
                {

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ProceedForSigning :: Before terminating ixsaLia Signer application, if already running");
                    }

                    Process[] p = Process.GetProcessesByName("ixsaLia Signer");
                    foreach (Process process in p)
                    {
                        process.Kill();
                    }
                }


                // ixsaLia Signer application path
                String SignerAppPath = Assembly.GetEntryAssembly().Location;
                SignerAppPath = Path.GetDirectoryName(SignerAppPath);
                SignerAppPath = Path.Combine(SignerAppPath, "ixsaLia Signer.exe");

                if(log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ProceedForSigning :: Get timeout period from param file.");
                }

                // The timeout comes from the pushed parameter XML, <_filePath>\<base>\<base>.xml,
                // written by ReadPDFData.
                String TimeoutPeriod = GetTimeOutFromParamFile(_filePath + "\\" + Path.GetFileNameWithoutExtension(_pdfFileName) + "\\" + Path.GetFileNameWithoutExtension(_pdfFileName) + ".xml");

                // An empty value (no node) or null (load error) keeps the previous
                // _signingTimeout, which starts at 600000 ms; "0" disables the timer. For example,
                // 5 minutes in the file gives "300000".
                if (!String.IsNullOrEmpty(TimeoutPeriod))
                {
                    _signingTimeout = 0;
                    _signingTimeout = Convert.ToUInt32(TimeoutPeriod);
                }

                // Wait for the data is completely written on the disk
                System.Threading.Thread.Sleep(2000);

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ProceedForSigning :: Start Signer application for signing process");
                }
                

                // Name the new signer args
                Process signerProcess = new Process();
                signerProcess.StartInfo.UseShellExecute = true;
                signerProcess.StartInfo.FileName = SignerAppPath;
                // The single quoted argument joins three values with '*': the PDF path, the server
                // machine name and the client action. Quotes are removed from the last two so they
                // cannot end the quoted argument early. For example:
                // <_filePath>\doc\doc.pdf*host*A.
                signerProcess.StartInfo.Arguments = "\"" + _filePath + "\\" + Path.GetFileNameWithoutExtension(_pdfFileName) + "\\" + _pdfFileName + "*" + RemoveQuotes(_serverMachineName) + "*" + RemoveQuotes(_clientAction) + "\"";

                // The signer is started before the pipe server exists below.
                signerProcess.Start();

                
                if (_signingTimeout != 0)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("TIMER STARTING TIME = " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    }
                    // The timer fires once, _signingTimeout milliseconds after this point, and
                    // does not repeat. WaitForConnectionCallBack or a terminate disposes it if a
                    // status arrives first.
                    _timer = new System.Threading.Timer(OnSigningTimeout, null, _signingTimeout, Timeout.Infinite);
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ProceedForSigning :: Call NamedPipeServerStream for reading ixsaLia Signer Status");
                }

                // ixsaLia Signer communication through named pipes
                pipeServer = new NamedPipeServerStream("ixsaLiaNPIPE", PipeDirection.In, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ProceedForSigning :: Wait for NamedPipeServer callback ");
                }

                // Wait for a connection
                pipeServer.BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallBack), pipeServer);

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: Out ProceedForSigning");
                }

                // Returns right after arming the asynchronous wait on the status pipe; the
                // session's outcome is handled by WaitForConnectionCallBack.
                return true;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ProceedForSigning :: EXCEPTION = " + ex.Message);
                }

                // On failure the session is reset here, the pipe and timer are released, and the
                // caller sends SIGNERROR.
                curTransType = TransactionType.None;
                if (pipeServer != null)
                {
                    pipeServer.Close();
                }

                if (_signingTimeout != 0)
                {
                    if (_timer != null)
                    {
                        _timer.Dispose();
                    }
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ProceedForSigning :: Timer cancelled.");
                    }
                }

                return false;

            }
        }

        private String GetTimeOutFromParamFile(String paramFile)
        {
            String timeOutPeriod = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                // With XmlResolver set to null, loading does not fetch external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(paramFile);

                if (doc != null)
                {
                    // The element path is the root element, then its child. The value is in
                    // minutes.
                    XmlNode node = doc.SelectSingleNode(@"ixsaLiaProServer/SigningTimeOut");
                    if (node != null)
                    {
                        // Converts minutes to milliseconds: 10 gives 600000. Values above 35791 do
                        // not fit an Int32 after the multiplication.
                        Int32 TimeOut = Convert.ToInt32(node.InnerText) * 60 * 1000;
                        timeOutPeriod = Convert.ToString(TimeOut);
                    }
                }

                return timeOutPeriod;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GetTimeOutFromParamFile :: EXCEPTION = " + ex.Message);
                }
                // null on any error, which ProceedForSigning treats the same as a missing value.
                return null;
            }
        }

        private void OnSigningTimeout(Object obj)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("PDFSigningClient :: in OnSigningTimeout");
            }
            if (log.IsDebugEnabled)
            {
                log.Debug("TIMER OUT TIME = " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }

            // Runs on a thread-pool thread when the timer fires. The session is dropped locally,
            // and no message is sent to the server.
            curTransType = TransactionType.None;
            // Dispose the timer callback
            if (_timer != null)
            {
                _timer.Dispose();
            }

            if (log.IsDebugEnabled)
            {
                log.Debug("PDFSigningClient :: OnSigningTimeout :: Before terminating the ixsaLiaSigner application in the client");
            }

            // Every process with the signer's name is killed, then the session files are removed.
            if (Process.GetProcessesByName("ixsaLia Signer").Length > 0)
            {
                Process[] p = Process.GetProcessesByName("ixsaLia Signer");
                foreach (Process process in p)
                {
                    process.Kill();
                }
            }

            DeleteTempFiles();

            if (log.IsDebugEnabled)
            {
                log.Debug("PDFSigningClient :: OnSigningTimeout :: Before starting the HomeScreen application in the Client");
            }

            UpdateRegistry updatereg = new UpdateRegistry();
            String IsDedicatedClient = updatereg.GetDedicatedOption();

            // The home screen is started again only for dedicated option "0", as in the other
            // session endings.
            if (IsDedicatedClient == "0")
            {
                updatereg.GetDisplayHomeScreen();
                updatereg.GetHomeScreenMinimizeOption();
            }

            if (IsDedicatedClient == "0")
            {
                StartHomeScreen(true);
            }

            if (log.IsDebugEnabled)
            {
                log.Debug("PDFSigningClient :: Out OnSigningTimeout");
            }
        }
        
        /// <summary>
        /// This method verifies autheticationID of server and Client
        /// </summary>
        private Boolean checkAuthID()
        {
            try
            {

                UpdateRegistry ur = new UpdateRegistry();
                // The expected ID is read through UpdateRegistry on every check rather than
                // cached.
                String Auth = ur.GetAuthenticationID();
                if (log.IsDebugEnabled)
                {
                    log.Debug("Authentication ID received from the Server");
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug("Authentication ID read for the Client");
                }

                // Plain string equality: a trailing space or a difference in case fails, and so
                // does a null on only one side.
                if (_AuthID == Auth)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ChckAuthID :: EXCEPTION = " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// This method will return the current location..
        /// </summary>
        private bool GetApplicationPath()
        {
            try
            {
                // Application path
                _filePath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                _filePath += @"\ixsaLia Pro Client";
                if (log.IsDebugEnabled)
                {
                    log.Debug(_filePath);
                }

                // The folder is not created here; the result only reports whether it exists.
                if (Directory.Exists(_filePath))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GetApplicationPath :: EXCEPTION = " + ex.Message);
                }
                return false;
            }
        }

        private static bool ValidateCertificateCallback(Object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a remote certificate only when the TLS stack reported no policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private void StartListening()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: In StartListening.");
                }

                //Start the listening thread
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: StartListening :: Setting up UDP Response");
                }
                // The UDP responder is started first, so discovery probes are answered even if the
                // certificate or port lookup below fails.
                ListenUDP();
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: StartListening :: Completed Setting up UDP Response");
                }
                String ApplicationPath = Assembly.GetEntryAssembly().Location;
                ApplicationPath = System.IO.Path.GetDirectoryName(ApplicationPath);
                // The certificate file is expected next to the entry assembly.
                ApplicationPath = System.IO.Path.Combine(ApplicationPath, "ixsaLiaSocket.pfx");


                RemoteCertificateValidationCallback validationCallback = ValidateCertificateCallback;
                X509Certificate serverCertificate = null;

                try
                {
                    // Loads the certificate and its private key from the PFX file. Any failure,
                    // such as a missing file, waits for a key and abandons startup, leaving only
                    // UDP discovery running.
                    serverCertificate = new X509Certificate2(ApplicationPath, "PFX_PASSWORD_PLACEHOLDER");
                }
                catch (Exception ex1)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: StartListening :: Unable to locate the certificate for socket authentication.");
                    }

                    Console.ReadKey();
                    return;
                }


                // If certificate is found, get the port number
                Int32 localPort = 0;
                // The TCP port comes from UpdateRegistry. A non-numeric value throws
                // FormatException and ends in the outer catch.
                String PortNumber = GetPortNumber();
                if (!String.IsNullOrEmpty(PortNumber))
                {
                    localPort = Convert.ToInt32(PortNumber);
                }
                else
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: StartListening :: Unable to get the port number from the registry.");
                    }

                    Console.ReadKey();
                    return;
                }

                // Start the listener in a new thread, the listener will spawn threads to handle communication
                // with the authenticated server.
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: StartListening :: Before creating socket object.");
                }
                // The listener calls OnListenerConnectionAvailable for each connection and exposes
                // the server address that parseNewData and PUSHPDF read.
                _listenerSocket = new SecureTCPListener(localPort, serverCertificate,
                    new SecureConnectionResultsCallback(OnListenerConnectionAvailable));

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: StartListening :: Delete temporary files.");
                }
                // Leftovers from an earlier run are cleared before any connection is accepted.
                DeleteTempFiles();
                _transRunning = false;
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: StartListening :: Socket started and waiting for client request.");
                }
                _listenerSocket.StartListening();
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: StartListening :: EXCEPTION = " + ex.Message);
                }
            }
        }

        /// <summary>
        /// This method gets the port number from the registry
        /// </summary>
        private String GetPortNumber()
        {
            // Returns string.Empty on an error, which StartListening treats as no port configured.
            String PortNumber = string.Empty;

            try
            {
                UpdateRegistry ur = new UpdateRegistry();
                PortNumber = ur.GetPortNumber();


                return PortNumber;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GetPortNumber :: EXCEPTION = " + ex.Message);
                }

                return PortNumber;
            }
        }

        /// <summary>
        /// This method will delete the temp files
        /// </summary>
        private void DeleteTempFiles()
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: in DeleteTempFiles");
                }
                // Keeps files whose path contains ".Log" (a case-sensitive text match) and
                // DefaultParam.xml; every other file directly in _filePath is deleted.
                foreach (String tempFile in Directory.GetFiles(_filePath))
                {
                    if (tempFile.LastIndexOf(".Log") < 0)
                    {
                        String fileName = Path.GetFileName(tempFile);

                        if (fileName != "DefaultParam.xml")
                        {
                            File.Delete(tempFile);
                        }
                    }
                }

                String folderName;
                // Every subfolder except Images and Video is deleted with its contents, which
                // removes the session folders created by ReadPDFData.
                foreach (String folderPath in Directory.GetDirectories(_filePath))
                {
                    folderName = Path.GetFileName(folderPath);
                    if (folderName != "Images" && folderName != "Video")
                    {
                        Directory.Delete(folderPath, true);
                    }
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: out DeleteTempFiles");
                }
            }
            catch (Exception ex)
            {
                // The first failure stops the rest of the cleanup, including a null _filePath if
                // GetApplicationPath never ran; it is only logged.
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: DeleteTempFiles :: EXCEPTION = " + ex.Message);
                }
            }
        }

        /// <summary>
        /// This method will create new schema
        /// </summary>
        private bool CreateParameterFileSchema()
        {
            try
            {
                // Builds the XML in memory and loads it into XmlDocument before saving. The
                // session folder must already exist, which ReadPDFData ensures.
                XmlDocument doc = new XmlDocument();
                StringBuilder sb = new StringBuilder();

                using (XmlWriter writer = XmlWriter.Create(sb))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("ixsaLiaProServer");
                    // Root and child names must match what UpdateParameterFile and
                    // GetTimeOutFromParamFile look up.
                    writer.WriteAttributeString("SchemaVersion", "1.0");

                    writer.WriteStartElement("PDFName"); // <PDFName>
                    writer.WriteEndElement(); // </PDFName>

                    writer.WriteStartElement("PDFSize"); // <PDFSize>
                    writer.WriteEndElement(); // </PDFSize>

                    writer.WriteStartElement("PagesVisited"); // <PagesVisited>
                    writer.WriteEndElement(); // </PagesVisited>

                    writer.WriteStartElement("DocumentSigned"); // <DocumentSigned>
                    writer.WriteEndElement(); // </DocumentSigned>

                    writer.WriteStartElement("DocPass"); // <DocPass>
                    writer.WriteEndElement(); // </DocPass>

                    writer.WriteStartElement("Audit"); // <Audit>
                    writer.WriteEndElement(); // </Audit>

                    writer.WriteEndDocument();
                }

                doc.LoadXml(sb.ToString());
                doc.Save(_filePath + "\\" + Path.GetFileNameWithoutExtension(_pdfFileName) + "\\ParameterSchema.xml");

                return true;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: CreateParameterFileSchema :: EXCEPTION = " + ex.Message);
                }
                return false;
            }

        }

        /// <summary>
        ///  This method will update the parameter file
        /// </summary>
        private void UpdateParameterFile(String pdfFileName, Int32 pdfFileSize)
        {
            try
            {
                // The session folder is found by cutting _pdfFileName at its last dot. A name
                // without a dot throws and is only logged, so the template is sent unfilled.
                if (File.Exists(_filePath + "\\" + _pdfFileName.Remove(_pdfFileName.LastIndexOf(".")) + "\\ParameterSchema.xml"))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(_filePath + "\\" + _pdfFileName.Remove(_pdfFileName.LastIndexOf(".")) + "\\ParameterSchema.xml");

                    XmlElement root = doc.DocumentElement;
                    if (root != null)
                    {
                        // SelectSingleNode returns null for a missing element, and then the
                        // assignment throws into the catch.
                        root.SelectSingleNode("PDFName").InnerText = pdfFileName;
                        root.SelectSingleNode("PDFSize").InnerText = pdfFileSize.ToString();
                        doc.Save(_filePath + "\\" + _pdfFileName.Remove(_pdfFileName.LastIndexOf(".")) + "\\ParameterSchema.xml");
                    }
                }
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: UpdateParameterFile :: EXCEPTION = " + ex.Message);
                }
            }
        }

        #region Async

        //***************************Async*******************************************

        /// <summary>
        /// This method will get the receipt of pdf file from the server.
        /// </summary>
        public Int32 GetDocReceiptStatus(SslStream strm)
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: in GetDocReceiptStatus");
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GetDocReceiptStatus :: Before calling ReadReceiptData");
                }

                // Reads one frame from the stream with the same length-prefix rules as ReadData.
                MemoryTributary PDFData = ReadReceiptData(strm);



                if (PDFData == null)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: GetDocReceiptStatus :: Data received from the Server is empty.");
                    }

                    // An empty or failed read counts as no receipt, status 0.
                    _transRunning = false;
                    return 0;
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GetDocReceiptStatus :: Before getting message type and AuthID");
                }
                _transRunning = false;
                // A receipt has the same header as a request, type~authID~payload, and needs a
                // non-empty payload to parse.
                if (!GetMessageTypeAndAuthID(PDFData))
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: GetDocReceiptStatus :: Incorrect message format received from Server");
                    }

                    if (_bytesReceived != null)
                    {
                        _bytesReceived = null;
                    }
                    return 0;
                }
                if (_bytesReceived != null)
                {
                    _bytesReceived = null;
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GetDocReceiptStatus :: Before checking AuthID");
                }
                if (!checkAuthID())
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: GetDocReceiptStatus :: Client Authentication failed");
                    }

                    return 0;
                }

                // The receipt's type field carries the verdict: PDFRECEIVED "7" gives 1 and
                // PDFREJECTED "8" gives 2.
                if (_messageType == PDFRECEIVED)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: GetDocReceiptStatus :: PDFRECEIVED status received from Server.");
                    }
         
                    return 1;
                }
                else if (_messageType == PDFREJECTED)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: GetDocReceiptStatus :: PDFREJECTED status received from Server.");
                    }

                    return 2;
                }
                else
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: GetDocReceiptStatus :: Invalid document receipt status received from Server. Transaction type = " + _messageType);
                    }
                    
                    return 0;
                }
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GetDocReceiptStatus :: EXCEPTION = " + ex.Message);
                }
                _transRunning = false;
                return 0;
            }
        }

        /// <summary>
        /// This method will convert message stream to byte stream
        /// </summary>
        private MemoryTributary ReadReceiptData(SslStream strm)
        {
            // Mirrors ReadData, but it does not set _transRunning at the start and catches every
            // exception type. It clears the flag only on error.
            if (log.IsDebugEnabled)
            {
                log.Debug("PDFSigningClient :: In ReadReceiptData");
            }
            if (_ms != null)
            {
                _ms.Close();
            }
            _ms = new MemoryTributary();
            strm.ReadTimeout = WAIT_FOR_DATA_RECEIVING;

            byte[] Data = null;

            try
            {


                // Read the DataLength
                _bufferRead = null;
                _bufferRead = new byte[50];
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ReadReceiptData :: Before reading data length");
                }
                int lenRead = 0;

                while (lenRead < 4)
                {
                    byte[] tmpBuff = new byte[1];
                    if(strm.Read(tmpBuff,0,1) == 1)
                    {
                        _bufferRead[lenRead] = tmpBuff[0];
                        lenRead ++;
                    }
                    else
                    {
                        break;
                    }
                }

                // A connection closed or timed out before four bytes arrive is reported as no
                // receipt.
                if (lenRead < 4)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ReadReceiptData :: Data received from server is empty. Hence return from ReadReceiptData.");
                    }

                    if (_bufferRead != null)
                    {
                        _bufferRead = null;
                    }
                    _ms = null;
                    return _ms;
                }
                if (_bufferRead == null)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ReadReceiptData :: Empty buffer read from server. Hence return from ReadReceiptData.");
                    }
                    if (_bufferRead != null)
                    {
                        _bufferRead = null;
                    }
                    _ms = null;
                    return _ms;
                }
                Int32 dataLength = BitConverter.ToInt32(_bufferRead, 0);
                if (_bufferRead != null)
                {
                    _bufferRead = null;
                }

                // check if the PDF Data is 0
                if (dataLength == 0)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: ReadReceiptData :: Data size received from server is zero. Hence return from ReadReceiptData.");
                    }
                    _ms = null;
                    return _ms;
                }
                lenRead = -1;
                int dataRead = 0;
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ReadReceiptData :: Before reading remaining data");
                }

                Data = new byte[16384];

                // Reads in 16 KB chunks until at least dataLength bytes are buffered; a stream
                // that ends early returns null.
                while (dataRead < dataLength)
                {
                    lenRead = strm.Read(Data, 0, Data.Length);
                    if (lenRead <= 0)
                    {
                        _ms = null;
                        break;
                    }

                    _ms.Write(Data, 0, lenRead);

                    dataRead += lenRead;
                }

                if (Data != null)
                {
                    Data = null;
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: Out ReadReceiptData");
                }

                return _ms;
            }
            catch (Exception IOEx)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: ReadReceiptData :: EXCEPTION = " + IOEx.Message);
                }
                if (Data != null)
                {
                    Data = null;
                }
                if (_bufferRead != null)
                {
                _bufferRead = null;
                }
                _ms = null;
                _transRunning = false;
                return _ms;
            }
        }



        #endregion Async


        #region outMsgGeneration


        /// <summary>
        /// This method will generate the message to be sent to the Server
        /// </summary>
        public byte[] GenerateMessage(String responseMsg)
        {
            try
            {
                // Requires a dot in _pdfFileName, otherwise Remove(-1) throws and null is
                // returned.
                String filename = _pdfFileName.Remove(_pdfFileName.LastIndexOf("."));

                String ClientResponseMessage = filename + "~" + responseMsg;

                // Write the actual data in the last
                byte[] ClientResponseMessageArr = Encoding.UTF8.GetBytes(ClientResponseMessage);

                // For example, "doc~SIGNERROR" is 13 bytes, so the frame is 17 bytes: the length
                // 13, then the text.
                byte[] buffIn = BitConverter.GetBytes(ClientResponseMessageArr.Length);

                // Write the data without header
                byte[] buffTemp = new byte[buffIn.Length + ClientResponseMessageArr.Length];


                int iPos = 0;
                System.Buffer.BlockCopy(buffIn, 0, buffTemp, iPos, buffIn.Length); iPos += buffIn.Length;
                System.Buffer.BlockCopy(ClientResponseMessageArr, 0, buffTemp, iPos, ClientResponseMessageArr.Length);
                return buffTemp;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GenerateMessage :: EXCEPTION = " + ex.Message);
                }
                return null;
            }
        }

        private byte[] GenerateResponseMessage(String responsemsg)
        {
            try
            {
                // Same frame as GenerateMessage without the file name. A null argument throws, and
                // the method returns null.
                byte[] ClientResponseMessageArr = Encoding.UTF8.GetBytes(responsemsg);
                byte[] buffIn = BitConverter.GetBytes(ClientResponseMessageArr.Length);

                byte[] buffTemp = new byte[buffIn.Length + ClientResponseMessageArr.Length];


                int iPos = 0;
                System.Buffer.BlockCopy(buffIn, 0, buffTemp, iPos, buffIn.Length); iPos += buffIn.Length;
                System.Buffer.BlockCopy(ClientResponseMessageArr, 0, buffTemp, iPos, ClientResponseMessageArr.Length);
                return buffTemp;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GenerateResponseMessage :: EXCEPTION = " + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// This method generates an empty PDF and sends it to the server when the form is unchanged.
        /// </summary>
        private byte[] GenerateEmptyPDFData()
        {
            try
            {
                // The path already ends in a separator, and the file name appended below starts
                // with another one.
                String filePath = _filePath + "\\" + _pdfFileName.Remove(_pdfFileName.LastIndexOf(".")) + "\\";

                byte[] pdfData = new byte[0];

                byte[] filenameArr = Encoding.UTF8.GetBytes(_pdfFileName + "~");

                byte[] pdfDataLen = BitConverter.GetBytes(pdfData.Length);


                // The template is filled with the file name and size 0 before it is read back into
                // the frame.
                UpdateParameterFile(_pdfFileName, pdfData.Length);

                byte[] paramFile = File.ReadAllBytes(filePath + "\\ParameterSchema.xml");

                byte[] paramFileLen = BitConverter.GetBytes(paramFile.Length);

                // Write the actual data in the last
                byte[] buffTemp = new byte[filenameArr.Length + paramFile.Length + paramFileLen.Length + pdfData.Length + pdfDataLen.Length];


                int iPos = 0;
                // Layout: name~, a 4-byte XML length, the XML, a 4-byte PDF length, then the PDF,
                // wrapped below in a 4-byte total length. For example, "doc.pdf~" (8 bytes) and a
                // 250-byte XML give 8+4+250+4+0 = 266 bytes inside and 270 bytes on the wire.
                System.Buffer.BlockCopy(filenameArr, 0, buffTemp, iPos, filenameArr.Length); iPos += filenameArr.Length;
                System.Buffer.BlockCopy(paramFileLen, 0, buffTemp, iPos, paramFileLen.Length); iPos += paramFileLen.Length;
                System.Buffer.BlockCopy(paramFile, 0, buffTemp, iPos, paramFile.Length); iPos += paramFile.Length;
                System.Buffer.BlockCopy(pdfDataLen, 0, buffTemp, iPos, pdfDataLen.Length); iPos += pdfDataLen.Length;
                System.Buffer.BlockCopy(pdfData, 0, buffTemp, iPos, pdfData.Length);

                byte[] buffIn = BitConverter.GetBytes(buffTemp.Length);

                byte[] buffInTemp = new byte[buffIn.Length + buffTemp.Length];

                iPos = 0;
                System.Buffer.BlockCopy(buffIn, 0, buffInTemp, iPos, buffIn.Length); iPos += buffIn.Length;
                System.Buffer.BlockCopy(buffTemp, 0, buffInTemp, iPos, buffTemp.Length);

                filenameArr = null;
                paramFileLen = null;
                paramFile = null;
                paramFileLen = null;
                pdfData = null;
                pdfDataLen = null;
                buffTemp = null;
                buffIn = null;


                return buffInTemp;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GeneratePDFData :: EXCEPTION = " + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// This method generates PDF and sends it to the server.
        /// </summary>
        private byte[] GeneratePDFData()
        {
            try
            {
                String filePath = _filePath + "\\" + _pdfFileName.Remove(_pdfFileName.LastIndexOf(".")) + "\\";

                // Reads the PDF by its pushed name from the session folder. A missing file throws,
                // and the method returns null.
                byte[] pdfData = File.ReadAllBytes(filePath + _pdfFileName);

                // An empty PDF is not sent; the caller logs the null and skips the send.
                if (pdfData.Length <= 0)
                {
                    return null;
                }

                byte[] filenameArr = Encoding.UTF8.GetBytes(_pdfFileName + "~");

                byte[] pdfDataLen = BitConverter.GetBytes(pdfData.Length);


                // The parameter file records the size actually being sent.
                UpdateParameterFile(_pdfFileName, pdfData.Length);

                byte[] paramFile = File.ReadAllBytes(filePath + "\\ParameterSchema.xml");

                byte[] paramFileLen = BitConverter.GetBytes(paramFile.Length);

                // Write the actual data in the last
                byte[] buffTemp = new byte[filenameArr.Length + paramFile.Length + paramFileLen.Length + pdfData.Length + pdfDataLen.Length];


                int iPos = 0;
                System.Buffer.BlockCopy(filenameArr, 0, buffTemp, iPos, filenameArr.Length); iPos += filenameArr.Length;
                System.Buffer.BlockCopy(paramFileLen, 0, buffTemp, iPos, paramFileLen.Length); iPos += paramFileLen.Length;
                System.Buffer.BlockCopy(paramFile, 0, buffTemp, iPos, paramFile.Length); iPos += paramFile.Length;
                System.Buffer.BlockCopy(pdfDataLen, 0, buffTemp, iPos, pdfDataLen.Length); iPos += pdfDataLen.Length;
                System.Buffer.BlockCopy(pdfData, 0, buffTemp, iPos, pdfData.Length);

                // For example, an 8-byte name, a 250-byte XML and a 50000-byte PDF give 50266
                // bytes inside and 50270 bytes on the wire.
                byte[] buffIn = BitConverter.GetBytes(buffTemp.Length);

                byte[] buffInTemp = new byte[buffIn.Length + buffTemp.Length];

                iPos = 0;
                System.Buffer.BlockCopy(buffIn, 0, buffInTemp, iPos, buffIn.Length); iPos += buffIn.Length;
                System.Buffer.BlockCopy(buffTemp, 0, buffInTemp, iPos, buffTemp.Length);

                filenameArr = null;
                paramFileLen = null;
                paramFile = null;
                paramFileLen = null;
                pdfData = null;
                pdfDataLen = null;
                buffTemp = null;
                buffIn = null;


                return buffInTemp;
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: GeneratePDFData :: EXCEPTION = " + ex.Message);
                }
                return null;
            }
        }

        #endregion outMsgGeneration

        

        /// <summary>
        /// This method will start web screen saver when signing process is completed
        /// </summary>
        private void StartHomeScreen(bool Minimize)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("PDFSigningClient :: in StartHomeScreen");
            }
            try
            {
                // Check if the process is already running
                if (Process.GetProcessesByName("ixsaLiaProClientHomeScreen").Length <= 0)
                {

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: StartHomeScreen :: Before getting Home screen application path");
                    }

                    // Get path to the saver application
                    String ApplicationPath = Assembly.GetEntryAssembly().Location;
                    ApplicationPath = Path.GetDirectoryName(ApplicationPath);
                    ApplicationPath = Path.Combine(ApplicationPath, "ixsaLiaProClientHomeScreen.exe");

                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PDFSigningClient :: StartHomeScreen :: Before starting Home screen application");
                    }

                    // Check if the file exists
                    if (File.Exists(ApplicationPath))
                    {
                        // Starts only when no instance is running and the executable exists. The
                        // flag is passed as the argument text "True" or "False", and every caller
                        // in this class passes true.
                        Process newProcess = new Process();
                        newProcess.StartInfo.FileName = ApplicationPath;
                        newProcess.StartInfo.UseShellExecute = true;
                        if (Minimize)
                        {
                            newProcess.StartInfo.Arguments = "True";
                        }
                        else
                        {
                            newProcess.StartInfo.Arguments = "False";
                        }
                        newProcess.Start();
                    }
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: out StartHomeScreen");
                }
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: StartHomeScreen :: EXCEPTION = " + ex.Message);
                }
            }
        }

        /// <summary>
        /// This method will restart the home screen in the Client system
        /// </summary>
        private void RestartHomeScreen()
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("PDFSigningClient :: in RestartHomeScreen");
            }
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: RestartHomeScreen :: Terminate Home screen application, if running.");
                }


                // Get path to the saver application
                String ApplicationPath = Assembly.GetEntryAssembly().Location;
                ApplicationPath = Path.GetDirectoryName(ApplicationPath);
                if (log.IsDebugEnabled)
                {
                    log.Debug(ApplicationPath);
                }
                ApplicationPath = Path.Combine(ApplicationPath, "ixsaLiaProClientHomeScreen.exe");

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: RestartHomeScreen :: Start Home screen application");
                }
                // Unlike StartHomeScreen, there is no running-instance check and no argument. A
                // missing file throws and is only logged.
                Process.Start(ApplicationPath);

                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: Out RestartHomeScreen");
                }
            }
            catch (Exception ex)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PDFSigningClient :: RestartHomeScreen :: EXCEPTION = " + ex.Message);
                }
            }
        }

        /// <summary>
        /// This method will remove the special character and returns the final value
        /// </summary>
        private String RemoveSpecialCharacters(String friendlyName)
        {
            // The nine characters not allowed in Windows file names become '%'. Because ':' is
            // among them, a host name cannot add a field to the colon-separated UDP reply. For
            // example, a:b*c becomes a%b%c.
            String[] specialChar = { "/", "\\", ":", "*", "?", "\"", "<", ">", "|" };

            for (int i = 0; i < specialChar.Length; i++)
            {
                if (friendlyName.Contains(specialChar[i]))
                {
                    friendlyName = friendlyName.Replace(specialChar[i], "%");
                }
            }

            return friendlyName;
        }

        /// <summary>
        /// This method will remove the double quotes from a value passed on the command line
        /// </summary>
        private String RemoveQuotes(String value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            // Quotes are removed because ProceedForSigning wraps the whole signer argument in
            // quotes.
            return value.Replace("\"", string.Empty);
        }

        /// <summary>
        /// This UDP method will listen the incoming UPD message from the client.
        /// </summary>
        private UdpClient receiveClient = new UdpClient(PORT_NUMBER);

        /// <summary>
        /// Starts one asynchronous receive. Receive starts the next one after each datagram, so one
        /// receive is outstanding at a time.
        /// </summary>
        private void ListenUDP()
        {
            ar_ = receiveClient.BeginReceive(Receive, new object());
        }

        /// <summary>
        /// ar_ holds the handle of the latest receive; receiveIP is filled by EndReceive with the
        /// sender's endpoint.
        /// </summary>
        IAsyncResult ar_ = null;
        IPEndPoint receiveIP = null;

        /// <summary>
        /// UDP Call back method
        /// </summary>
        private void Receive(IAsyncResult ar)
        {
            // IPAddress.Any with port 0 is replaced by EndReceive with the sender's address and
            // port.
            receiveIP = new IPEndPoint(IPAddress.Any, 0);

            Byte[] receiveBytes = receiveClient.EndReceive(ar, ref receiveIP);
            string receiveString = Encoding.UTF8.GetString(receiveBytes);
            // Only an exact text match gets a reply, sent back to the sender's address and port;
            // anything else is logged and ignored.
            if (receiveString == "IXSALIA")
            {
                Send(receiveIP.Address, receiveIP.Port);
            }


            if (log.IsDebugEnabled)
            {
                log.Debug("UDP request received from  " + receiveIP.Address.ToString() + " and PortNumber " + receiveIP.Port.ToString() + " received: " + receiveString);
            }

            // The next receive is started only after this datagram is handled.
            ListenUDP();

        }

        /// <summary>
        /// This method will form the below string.
        /// IXSALIA:xxx.xxx.xxx.xx:yyyy:ZZZZZ:Q
        /// xxx.xxx.xxx.xx - IP Address of the Client
        /// yyyy - Port Number of the Client
        /// ZZZZZ  - Friendly Name of Client
        /// Q - 1/2/3.  (1: stand alone, 2: ixsalia pro enterprise, 3: ixsalia manager)
        /// </summary>
        public void Send(IPAddress ipAdd, Int32 iServerPortNumber)
        {
            // A new UDP socket is used for each reply and closed at the end.
            UdpClient udpClient = new UdpClient();
            IPEndPoint serverEndPoint = new IPEndPoint(ipAdd, iServerPortNumber);
            System.Net.IPHostEntry ipHostEntry = System.Net.Dns.Resolve(System.Net.Dns.GetHostName());
            // The address advertised is the first entry that DNS returns for the local host name.
            System.Net.IPAddress ipAddress = ipHostEntry.AddressList[0];

            String friendlyName = ipHostEntry.HostName;

            UpdateRegistry ur = new UpdateRegistry();
            String PortNumber = ur.GetPortNumber();

            friendlyName = RemoveSpecialCharacters(friendlyName);
            String message = "IXSALIA:" + ipAddress + ":" + PortNumber + ":" + friendlyName + ":3:";
            byte[] messageBytes = Encoding.UTF8.GetBytes(message);
            udpClient.Send(messageBytes, messageBytes.Length, serverEndPoint);
            if (log.IsDebugEnabled)
            {
                log.Debug("UDP message send to Server = " + message);
            }
            udpClient.Close();
        }

        #region Declarations

        //Proper communication
        private Int32 _pdfFileDataLen = 0;
        /// <summary>
        /// True from the start of ReadData until a handler finishes. While it is true, new
        /// connections get CLIENTBUSY without being parsed.
        /// </summary>
        private bool _transRunning = false;
        /// <summary>
        /// Root for all session folders, set once by GetApplicationPath.
        /// </summary>
        private String _filePath;
        /// <summary>
        /// _clientAction, _pdfFileName and _serverMachineName come from the PUSHPDF header.
        /// ProceedForSigning and the message builders reuse them, and they keep their values until
        /// the next push.
        /// </summary>
        private String _clientAction;
        private String _pdfFileName;
        /// <summary>
        /// Set by every GetMessageTypeAndAuthID call, so the reads in parseNewData and
        /// GetDocReceiptStatus overwrite the values from the main loop.
        /// </summary>
        private String _messageType;
        private String _AuthID;
        private String _serverMachineName;
        /// <summary>
        /// Stored at PUSHPDF and compared by parseNewData before any of the four session controls
        /// is honoured.
        /// </summary>
        private String _serverIPAddress;
        /// <summary>
        /// The last byte of the latest home-screen media block, passed to UpdateRegistry when not
        /// empty.
        /// </summary>
        private String _displayVideoPlayerBar = string.Empty;

        /// <summary>
        /// In milliseconds: 600000 is ten minutes. It is replaced by the parameter file's value
        /// when present and otherwise kept across sessions.
        /// </summary>
        UInt32 _signingTimeout = 600000;

        //Enterprise Communication
        private SecureTCPListener _listenerSocket;
        /// <summary>
        /// The UDP discovery port used by the receiveClient field initializer, separate from the
        /// TCP port read through UpdateRegistry.
        /// </summary>
        private const int PORT_NUMBER = 22022;

        /// <summary>
        /// Status texts sent to the server as length-prefixed frames, mostly through
        /// GenerateResponseMessage.
        /// </summary>
        public const String AUTHENTICATIONFAILED = "ERRAUTHFAILED";
        public const String ANOTHERTRANSACTIONRUNNING = "ANOTHERTRANSRUNNING";

        public const String TRANSTERMINATESIGNINGSESSIONFAILED = "TERMINATESIGNINGSESSIONFAIL";
        public const String TRANSTERMINATESIGNINGSESSIONSUCCESS = "TERMINATESIGNINGSESSIONSUCCESS";
        public const String SIGNINGSESSIONNOTRUNNING = "SIGNSESSIONNOTRUNNING";

        public const String TRANSHOMESCREENSETUPFAILED = "SETUPHOMESCREENFAIL";
        public const String TRANSHOMESCREENSETUPSUCCESS = "SETUPHOMESCREENSUCCESS";

        public const String TRANSTERMINATEHOMESCREENFAILED = "TERMINATEHOMESCREENFAIL";
        public const String TRANSTERMINATEHOMESCREENSUCCESS = "TERMINATEHOMESCREENSUCCESS";
        public const String HOMESCREENNOTRUNNING = "HOMESCREENNOTRUNNING";
        
        public const String NOTSUPPORTED = "NOTSUPPORTED";
        public const String TRANSPUSHPDFFAILED = "PUSHPDFFAIL";
        public const String INVALIDTRANSACTIONTYPE = "ERRINVALIDTRANSTYPE";
        public const String UNKNOWNERROR = "ERRUNKNOWN";
        public const String CLIENTAVAILABLE = "CLIENTAVAILABLE";
        public const String CLIENTBUSY = "CLIENTBUSY";

        /// <summary>
        /// These go through GenerateMessage, so the server sees them prefixed with the document's
        /// base name and a '~'.
        /// </summary>
        public const String PDFSENDCANCELLED = "SIGNCANCELLED";
        public const String PDFSIGNINGERROR = "SIGNERROR";

        public const String PDFSIGNINGEXPIRED = "PDOCEXPIRED";
        public const String RECEIPTRECEIVEDSUCCESS = "RECEIPTRECEIVEDSUCCESS";
        public const String RECEIPTRECEIVEDFAILED = "RECEIPTRECEIVEDFAILED";
        private const String TRANSSAVESIGNEDDOCFAILED = "SAVESIGNEDDOCFAIL";
        private const String TRANSSAVESIGNEDDOCSUCCESS = "SAVESIGNEDDOCSUCCESS";
        private const String TRANSRESUMESIGNINGSESSIONFAILED = "RESUMESIGNINGSESSIONFAIL";
        private const String TRANSRESUMESIGNINGSESSIONSUCCESS = "RESUMESIGNINGSESSIONSUCCESS";
        private const String TRANSCLOSESIGNINGSESSIONFAILED = "CLOSESIGNINGSESSIONFAIL";
        private const String TRANSCLOSESIGNINGSESSIONSUCCESS = "CLOSESIGNINGSESSIONSUCCESS";

        //Enterprise messages from Signer
        private const String CANCEL = "CANCEL";
        /// <summary>
        /// Statuses that the signer writes to the inbound pipe, matched after NUL removal in
        /// WaitForConnectionCallBack.
        /// </summary>
        private const String ERROR = "ERROR";
        private const String EXPIRED = "EXPIRED";
        private const String DONE = "DONE";
        private const String FORMUNCHANGED = "FORMUNCHANGED";
        private const String PDFSAVECANCEL = "PDFSAVECANCEL";
        private const String MESSAGETIMOUT = "MSGTIMEOUT";
        private const String MESSAGERUNNING = "MSGRUNNING";
        private const String SECURED = "SECURED";
        


        /// <summary>
        /// Internal session state. It is mapped from wire codes by switches, never by casting, so
        /// member order does not affect the protocol.
        /// </summary>
        private enum TransactionType
        {
            ClientStatus = 1,
            PushPDF,
            ProceedForSigning,
            TerminateSigningSession,
            SetupHomeScreen,
            TerminateHomeScreen,
            PdfReceived,
            Other,
            /// <summary>
            /// None means no session; any other value sends new connections through parseNewData.
            /// </summary>
            None,
            SaveSignedDocument,
            ResumeSiginigSession,
            CloseSigningSession

        }

        /// <summary>
        /// Message-type codes in the first header field. PDFRECEIVED and PDFREJECTED appear only in
        /// receipts.
        /// </summary>
        public const String CLIENTSTATUS = "1";
        public const String PUSHPDF = "2";
        public const String PROCEEDFORSIGNING = "3";
        public const String TERMINATESIGNINGSESSION = "4";
        public const String SETUPHOMESCREEN = "5";
        public const String TERMINATEHOMESCREEN = "6";
        public const String PDFRECEIVED = "7";
        public const String PDFREJECTED = "8";
        /// <summary>
        /// Word codes used both as server message types and as command text written to the signer's
        /// pipe.
        /// </summary>
        private const String SAVESIGNEDDOCUMENT = "SAVESIGNEDDOC";
        private const String RESUMESIGNINGSESSION = "RESUMESIGNINGSESSION";
        private const String CLOSESIGNINGSESSION = "CLOSESIGNINGSESSION";


       
        /// <summary>
        /// Shared by the listener, pipe and timer callbacks, and set back to None whenever a
        /// session ends.
        /// </summary>
        TransactionType curTransType= TransactionType.None;

        /// <summary>
        /// In milliseconds: applied as ReadTimeout before reads and as WriteTimeout after several
        /// writes.
        /// </summary>
        public const int WAIT_FOR_DATA_RECEIVING = 120000; // 2 min
        public const int WAIT_FOR_DATA_SENDING = 120000; // 2 min


        /// <summary>
        /// The connection of the current session, kept after the handler returns so later callbacks
        /// can report to the server. The next connection that reaches the main loop replaces it.
        /// </summary>
        private SslStream _stream = null;

        // Socket Read begin
        MemoryTributary _ms;
        /// <summary>
        /// The one-shot signing timeout, created in ProceedForSigning and disposed by whichever of
        /// the status callback, a terminate or the timeout runs first.
        /// </summary>
        System.Threading.Timer _timer = null;
        
        /// <summary>
        /// _bufferRead holds the length prefix during a read. _bytesReceived holds the payload
        /// split off by GetMessageTypeAndAuthID, and then the binary block of a push or home-screen
        /// message.
        /// </summary>
        byte[] _bufferRead;
        byte[] _bytesReceived;

        public class State
        {
            public byte[] buffer = new byte[bufSize];

        }

        const int bufSize = 8192;

        /// <summary>
        /// A log4net logger named after this class. Every debug line checks IsDebugEnabled first,
        /// so message strings are built only when debug logging is on.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion Declarations

    }

    /// <summary>
    /// The signature the listener invokes for each accepted connection;
    /// OnListenerConnectionAvailable matches it.
    /// </summary>
    public delegate void SecureConnectionResultsCallback(object sender,
                        SecureConnectionResults args);
}

/*
 * Exchanges XML command messages with a device over an IDriver link and turns the replies into
 * values or exceptions. SendMessage appends a CRC to each command. GetMessage reads replies,
 * checks their CRC, logs and skips debug lines, and hands messages with registered IDs to
 * callbacks. The *Safe helpers take sendCommandGuard, send, and wait for a reply whose ID matches
 * the command's; ack replies count as progress that extends the wait, and nack replies become
 * NackResponseException. The three command interfaces are implemented explicitly on this one
 * object; each parses its reply and turns a failing status into a TransportError whose text comes
 * from XMLTransportErrorCodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;


namespace Calvoro.PT.Transport
{
    public class XMLTransport : ITransport, IIB30Commands, IFelixCommands, IProgCommands
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The link every exchange goes through. Its open state is checked only in
        /// SendCommandAndHandleResponse, so the other paths write without that check.
        /// </summary>
        IDriver serialPort_;
        private CrcCalculator crcCalc_;
        /// <summary>
        /// Maps a message ID (root element name plus first attribute value, see GetMessageID) to a
        /// handler. GetMessage routes matching non-ack messages here instead of returning them, and
        /// HandleAckResponse feeds the ack entry with percentages.
        /// </summary>
        private Dictionary<string, Action<string>> callbackActionsDict_;

        /// <summary>
        /// Both IDs are built the GetMessageID way: a reply such as &lt;IB resp='nack' .../&gt;
        /// yields "IB" + "nack" = "IBnack".
        /// </summary>
        private const string nackMessageID = "IBnack";
        private const string ackMessageID = "IBack";

        /// <summary>
        /// Values of the nack type parsed by IB30Commands.nack_ParseResponse, numbered 1
        /// (INCORRECT_FORMAT) to 7 (PB_IS_BUSY). HandleErrorResponse throws for every value except
        /// INCORRECT_CRC. Its numbered texts use 1000 plus the value, e.g. UNKNOWN_COMMAND = 3
        /// gives Error 1003.
        /// </summary>
        private enum NackResponses
        {
            INCORRECT_FORMAT = 1,
            INCORRECT_CRC,
            UNKNOWN_COMMAND,
            RESPONSE_TOO_LONG,
            WRONG_ATTRIBUTE,
            FIRMWARE_ERROR,
            PB_IS_BUSY
        }

        /// <summary>
        /// Passed through GetMessageID, this text gives "IBnack", the same ID as nackMessageID.
        /// </summary>
        private const string nackMessageFormatString = "<IB resp='nack' type='{0}' />";

        /// <summary>
        /// ReadAttempts bounds consecutive empty reads in HandleResponse, and an ack restarts that
        /// count. WriteAttempts bounds how often a command is sent again after an empty reply or a
        /// CRC nack. Both are read on every exchange, so a change applies from the next command.
        /// </summary>
        public int ReadAttempts { get; set; }
        public int WriteAttempts { get; set; }

        public XMLTransport(IDriver serialPort)
        {
            serialPort_ = serialPort;
            // The CRC is added to every outgoing command; incoming messages are checked only when
            // ContainsCRC finds one.
            crcCalc_ = new CrcCalculator(new ModbusCRC());
            callbackActionsDict_ = new Dictionary<string, Action<string>>();

            // With these defaults a command is sent once and, if no ack arrives, waits for at most
            // two empty reads before giving up.
            ReadAttempts = 2;
            WriteAttempts = 1;
        }

        public void AddCallback(string messageID, Action<string> callback)
        {
            // Dictionary.Add throws on an ID that already has a callback, so remove the old one
            // first. Messages with a registered ID other than the ack ID make GetMessage return
            // null, and HandleResponse counts that as a failed read.
            callbackActionsDict_.Add(messageID, callback);
        }

        public void RemoveCallback(string messageID)
        {
            // Removing an ID that has no callback does nothing.
            callbackActionsDict_.Remove(messageID);
        }

        /// <summary>
        /// Held for a whole send-and-wait exchange by the *Safe helpers and by UploadFlash, so two
        /// exchanges through those paths do not interleave. SetFastCommunication writes without it.
        /// </summary>
        object sendCommandGuard = new object();

        /// <summary>
        /// Chunk status meaning more flash data follows. UploadFlash keeps reading while a chunk
        /// carries it, and XMLTransportErrorCodes.Failed treats it as success.
        /// </summary>
        private readonly int proceedReadingErrorCode = 224;

        private void SendMessage(string command)
        {
            // More than 2 pending bytes are taken as leftovers from an earlier exchange; they are
            // read out and logged so they are not taken as this command's reply. Up to 2 pending
            // bytes are left in the buffer.
            if (serialPort_.BytesToRead() > 2)
            {
                log.Info("Discarding data " + serialPort_.BytesToRead());
                log.Info("PTSerialPort data: " + serialPort_.ReadExistingBuffer());
            }
            
            // The CRC is added to the text in place (ref) before the write, so the device receives
            // command plus CRC.
            crcCalc_.AppendCRC(ref command);
            serialPort_.Write(command);
        }

        private bool IsDebugMessage(string message)
        {
            // A case-sensitive substring test anywhere in the message, so any message containing
            // "Debug", even inside an attribute, is treated as debug output and skipped by both
            // readers.
            if (message.Contains("Debug"))
            {
                return true;
            }
            return false;
        }

        private void PrintDebugMessage(string message)
        {
            // Drops the first 7 and the last 2 characters before logging, so the message must be
            // at least 9 characters long or Substring throws.
            log.Info("Debug message: " + message.Substring(7, message.Length - 9));
        }

        /// <summary>
        /// Reads one non-debug message and returns it. Returns null when the read times out, the
        /// CRC fails, a registered callback takes the message, or an exception was logged;
        /// exceptions are logged here rather than thrown.
        /// </summary>
        private string? GetMessage(int timeout)
        {
            string? result = null;
            try
            {

                string? response = null;

                do
                {
                    response = serialPort_.Read(timeout);
                    if (response == null)
                    {
                        return null;
                    }
                    // A message without a CRC is accepted as it is. One whose CRC fails VerifyCRC
                    // ends the read with null instead of reading again.
                    if (crcCalc_.ContainsCRC(response) && !crcCalc_.VerifyCRC(ref response))
                    {
                        return null;
                    }

                    // Debug lines are logged and the loop reads again, with a fresh timeout for
                    // each read, until a non-debug message arrives.
                    if (IsDebugMessage(response))
                    {
                        PrintDebugMessage(response);
                    }

                } while (IsDebugMessage(response));

                var messageID = GetMessageID(response);

                // Acks are never routed to a callback here, so HandleResponse still sees them and
                // can extend its wait; HandleAckResponse passes only a percentage to the ack
                // callback.
                if (callbackActionsDict_.ContainsKey(messageID) && messageID != ackMessageID)
                {
                    callbackActionsDict_[messageID].Invoke(response);
                }
                else
                {
                    result = response;
                }
            }
            catch (System.Xml.XmlException)
            {
                // GetMessageID parses the message as XML, so text that is not well-formed lands
                // here and the method returns null.
                log.Error("Failed to parse response XML");
            }
            catch (Exception ex)
            {
                log.Error(ex.GetType().ToString());
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Reads a stream of replies to one request. Acks update the read timeout, debug lines are
        /// skipped, and acceptable IDs go to the accumulator until it returns false. Any other ID
        /// goes to HandleErrorResponse and ends the loop. Unlike GetMessage, it throws on a missed
        /// read or a bad CRC and routes nothing to registered callbacks except the ack progress.
        /// </summary>
        private void GetMultipleMessages(Func<string, bool> accumulator, uint timeout, List<string> acceptableResponses)
        {
            var response = (string?)null;
            var more = true;
            
            do
            {
                response = serialPort_.Read((int)timeout);
                // Read gives null when no line comes within the timeout.
                if (response == null)
                {
                    // Unlike GetMessage's null, a missed read here abandons the whole stream with
                    // an exception.
                    throw new TransportException("No response from PB. Please, try reconnecting the device");
                }

                // Checked before the CRC, unlike in GetMessage. In a do-while, continue jumps to
                // the while (more) test, which is still true, so reading goes on.
                if(IsDebugMessage(response!))
                {
                    PrintDebugMessage(response!);
                    continue;
                }

                if (crcCalc_.ContainsCRC(response!) && !crcCalc_.VerifyCRC(ref response))
                {
                    // A bad CRC in the middle of a stream throws a plain Exception rather than
                    // leading to the command being sent again.
                    throw new Exception("Incorrect response CRC");
                }

                var messageID = GetMessageID(response!);

                if(messageID == ackMessageID)
                {
                    // The timeout carried by the ack replaces the one used for the reads that
                    // follow.
                    HandleAckResponse(response!, out timeout);
                    continue;
                }

                if (acceptableResponses.Contains(messageID))
                {
                    more = accumulator(response!);
                }
                else
                {
                    // HandleErrorResponse throws for everything except a CRC nack; in that case
                    // the loop ends with whatever the accumulator has gathered so far.
                    HandleErrorResponse(response!);
                    more = false;
                    continue;
                }
            } while (more);
        }

        /// <summary>
        /// Sent without taking sendCommandGuard and without waiting for a reply; the caller is held
        /// for 50 ms after the write instead.
        /// </summary>
        void IIB30Commands.SetFastCommunication()
        {
            SendMessage(IB30Commands.hispeed());
            Thread.Sleep(TimeSpan.FromMilliseconds(50));
        }

        void IIB30Commands.GetVersion(out uint comp, out uint id, out uint major, out uint minor, out uint fwmajor, out uint fwminor, out uint protmajor, out uint protminor)
        {
            // The only command on the timeout-bounded path, with 3000 as the overall limit passed
            // to Utils.CallWithTimeout.
            var response = SendCommandAndWaitForResponseSafe(IB30Commands.version(), 3000);
            IB30Commands.version_ParseResponse(response, out major, out minor, out id, out comp, out fwmajor, out fwminor, out protmajor, out protminor);
        }

        void IFelixCommands.Erase()
        {
            string response;
            try
            {
                // The higher ping interval is set only for the wait on this command. The finally
                // block restores Normal even when the command throws, so later commands run with
                // the normal setting.
                serialPort_.SetResponsePingInterval(ResponsePingIntervalSettings.Higher);
                response = SendCommandAndHandleResponseSafe(feLixCommands.erase());
            }
            finally
            {
                serialPort_.SetResponsePingInterval(ResponsePingIntervalSettings.Normal);
            }
            uint errorCode;
            feLixCommands.erase_ParseResponse(response, out errorCode);
            // Failed is false for 0 and for 224, so both count as success here.
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode);
                log.Error("Erase command failed: " + message);
                throw new TransportError(errorCode, message);
            }
        }

        /// <summary>
        /// Each download-style command has the same shape: one locked exchange, parse the status,
        /// and throw TransportError with the mapped text when Failed reports a failure.
        /// </summary>
        void IFelixCommands.DownloadInstr(uint page, string data)
        {
            uint errorCode;
            var response = SendCommandAndHandleResponseSafe(feLixCommands.download_instr(page, data));
            feLixCommands.download_instr_ParseResponse(response, out errorCode);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode);
                log.Error(String.Format("Download_instr (page{0}) command failed: ", page) + message);
                throw new TransportError(errorCode, message);
            }
        }

        int IFelixCommands.UploadInstr(uint page, out string data)
        {
            uint errorCode;
            var response = SendCommandAndHandleResponseSafe(feLixCommands.upload_instr(page));
            feLixCommands.upload_instr_ParseResponse(response, out errorCode, out data);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode);
                log.Error(String.Format("Download_instr (page{0}) command failed: ", page) + message);
                throw new TransportError(errorCode, message);
            }
            // Returns the character count of the text the parser put in data.
            return data.Length;
        }

        void IFelixCommands.DownloadImage(int adr, string data)
        {
            uint errorCode;
            var response = SendCommandAndHandleResponseSafe(feLixCommands.download_image(adr, data));
            feLixCommands.download_image_ParseResponse(response, out errorCode);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode);
                log.Error("Download_image command failed: " + errorCode.ToString());
                throw new TransportError(errorCode, message);
            }
        }

        void IFelixCommands.DownloadBootloader(int adr, string data)
        {
            uint errorCode;
            var response = SendCommandAndHandleResponseSafe(feLixCommands.download_bootloader(adr, data));
            feLixCommands.download_bootloader_ParseResponse(response, out errorCode);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode);
                log.Error(String.Format("Download_bootloader (adr{0}) command failed: ", adr) + message);
                throw new TransportError(errorCode, message);
            }
        }

        void IFelixCommands.DownloadExtFlash(int adr, string data)
        {
            uint errorCode;
            var response = SendCommandAndHandleResponseSafe(feLixCommands.download_ext_flash(adr, data));
            feLixCommands.download_ext_flash_ParseResponse(response, out errorCode);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode);
                log.Error(String.Format("Download_ext_flash (adr{0}) command failed: ", adr) + message);
                throw new TransportError(errorCode, message);
            }
        }

        void IFelixCommands.Commit(string data)
        {
            // An empty string is sent as "no"; any other text, whitespace included, is sent
            // unchanged.
            if (data == string.Empty)
            {
                data = "no";
            }
            uint errorCode;
            var response = SendCommandAndHandleResponseSafe(feLixCommands.commit(data));
            feLixCommands.commit_ParseResponse(response, out errorCode);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode);
                log.Error("Commit command failed: " + message);
                throw new TransportError(errorCode, message);
            }
        }

        uint IFelixCommands.CheckCommit()
        {
            uint errorCode;
            uint status_code;
            var response = SendCommandAndHandleResponseSafe(feLixCommands.check_commit());
            feLixCommands.check_commit_ParseResponse(response, out errorCode, out status_code);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode);
                log.Error("CheckCommit command failed: " + message);
                throw new TransportError(errorCode, message);
            }
            // The status value is returned as parsed; only errorCode decides whether this method
            // throws.
            return status_code;
        }

        void IProgCommands.Flash()
        {
            string response="";
            try
            {
                serialPort_.SetResponsePingInterval(ResponsePingIntervalSettings.Higher);
                response = SendCommandAndHandleResponseSafe(ProgCommands.flash());
            }
            catch (Exception ex)
            {
                // Logged with its own message and rethrown unchanged; the finally block still
                // restores the ping interval.
                log.Error("Flash command failed: " + ex.Message);
                throw;
            }
            finally
            {
                serialPort_.SetResponsePingInterval(ResponsePingIntervalSettings.Normal);
            }

            uint errorCode;
            int last_adress;

            ProgCommands.flash_ParseResponse(response, out errorCode, out last_adress);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                // ErrorContext.Program selects the write-verification text for 0xD5; other codes
                // get the general text.
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode, ErrorContext.Program);
                log.Error("Flash command failed: " + message);
                log.Error("Last processed adress: " + last_adress);
                throw new TransportError(errorCode, message);
            }
        }

        void IProgCommands.Erase()
        {
            string response;
            try
            {
                serialPort_.SetResponsePingInterval(ResponsePingIntervalSettings.Higher);
                response = SendCommandAndHandleResponseSafe(ProgCommands.erase());
            }
            finally
            {
                serialPort_.SetResponsePingInterval(ResponsePingIntervalSettings.Normal);
            }

            uint errorCode;
            int last_adress;

            ProgCommands.erase_ParseResponse(response, out errorCode, out last_adress);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode);
                log.Error("Erase command failed: " + message);
                log.Error("Last processed adress: " + last_adress);
                throw new TransportError(errorCode, message);
            }
        }

        void IProgCommands.VerifyType(out string expectedType, out string connectedType, out string id)
        {
            uint errorCode;
            var response = SendCommandAndHandleResponseSafe(ProgCommands.verify_type());
            ProgCommands.verify_type_ParseResponse(response, out errorCode, out expectedType, out connectedType, out id);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                // Overwritten before the throw, so a caller that catches the error sees "Unknown"
                // in both; id keeps its parsed value.
                expectedType = "Unknown";
                connectedType = "Unknown";
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode);
                log.Error("VerifyType command failed: " + message);
                throw new TransportError(errorCode, message);
            }
        }

        void IProgCommands.CompareImage(out int mismatchAddr)
        {
            string response;
            try
            {
                serialPort_.SetResponsePingInterval(ResponsePingIntervalSettings.Higher);
                response = SendCommandAndHandleResponseSafe(ProgCommands.compare_image());
            }
            finally
            {
                serialPort_.SetResponsePingInterval(ResponsePingIntervalSettings.Normal);
            }

            uint errorCode;
            ProgCommands.compare_image_ParseResponse(response, out errorCode, out mismatchAddr);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                // ErrorContext.Compare turns 0xD5 into the image-mismatch text. mismatchAddr holds
                // the parsed address whether or not this throws.
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode, ErrorContext.Compare);
                throw new TransportError(errorCode, message);
            }
        }

        void IProgCommands.ReadHardwareId(out uint target, out uint mmcu_sw_number, out uint mmcu_sw_version_major, out uint mmcu_sw_version_minor,
            out uint id_data_version, out uint hardware_id, out uint serial_nunber, out uint po_number)
        {
            uint errorCode;
            var response = SendCommandAndHandleResponseSafe(ProgCommands.get_hw_id());
            ProgCommands.get_hw_id_ParseResponse(response, out errorCode, out target, out mmcu_sw_number, out mmcu_sw_version_major,
                                                           out mmcu_sw_version_minor, out id_data_version, out hardware_id, out serial_nunber, out po_number);
            if (XMLTransportErrorCodes.Failed(errorCode))
            {
                var message = XMLTransportErrorCodes.GetErrorMessage(errorCode, ErrorContext.Program);
                // 0xD4 (cannot read) and 0xE6 (no hardware ID) get the subtype that also carries
                // the parsed target. Every other failing code gets a plain TransportError.
                if (errorCode == 0xD4
                        || errorCode == 0xE6)
                {
                    throw new HwIdReadTransportError(target, errorCode, message);
                }
                else
                {
                    throw new TransportError(errorCode, message);
                }
            }
        }

        /// <summary>
        /// Reads len units of flash from addr as a sequence of chunk replies and returns their data
        /// texts in order. Each chunk is parsed into a ReadFlashRecord. The last chunk must report
        /// 0, and together the chunks must cover addr up to addr + len with no gap or overlap.
        /// </summary>
        IEnumerable<string> IProgCommands.UploadFlash(int addr, int len)
        {
            var request = ProgCommands.upload_flash(addr, len);
            var responsesList = new List<ReadFlashRecord>();
            // The request and its chunk replies are exchanged under sendCommandGuard, so that no
            // other command can interleave its own.
            lock (sendCommandGuard)
            {
                // Written directly rather than through SendCommandAndHandleResponse, so this
                // request gets no IsOpen check and is never sent again.
                SendMessage(request);

                var callback = new Func<string, bool>((string response) =>
                {
                    uint errorCode;
                    int adress;
                    int datalen;
                    string data;
                    ProgCommands.read_flash_ParseResponse(response, out errorCode, out adress, out datalen, out data);

                    responsesList.Add(new ReadFlashRecord() { ErrorCode = errorCode, Adress = adress, Length = datalen, Data = data });
                    // True only for 224. The final chunk (status 0) or any error status stops the
                    // reading once its record is stored.
                    return errorCode == proceedReadingErrorCode;
                });

                // Chunks may come back under the request's own ID or as Progread_flash. Any other
                // message that is not an ack or a debug line goes to HandleErrorResponse.
                var acceptableMessages = new List<string>() { GetMessageID(request), "Progread_flash" };

                GetMultipleMessages(callback, timeout: 10000 /*ms*/, acceptableResponses: acceptableMessages);
            }

            // Any non-zero status on the last record is an error, including 224, which is left
            // there when a CRC nack ends the stream mid-way. An empty list skips this test and is
            // caught by the length check below.
            if(responsesList.Count > 0 && responsesList.Last().ErrorCode != 0)
            {
                var errorMessage = XMLTransportErrorCodes.GetErrorMessage(responsesList.Last().ErrorCode);
                throw new TransportError(responsesList.Last().ErrorCode, errorMessage);
            }

            var dataList = new List<string>();
            int curAdress = addr;

            foreach (var responce in responsesList)
            {
                // Each chunk must start where the previous one ended, and the first at addr.
                // Example: addr 0x1000, len 0x200, chunks (0x1000, 0x100) and (0x1100, 0x100) move
                // curAdress to 0x1100 and then 0x1200, which equals addr + len.
                CheckIdenticalAddr(responce.Adress, curAdress);
                if (XMLTransportErrorCodes.Failed(responce.ErrorCode))
                {
                    var message = XMLTransportErrorCodes.GetErrorMessage(responce.ErrorCode);
                    throw new TransportError(responce.ErrorCode, message);
                }
                curAdress = responce.Adress + responce.Length;
                dataList.Add(responce.Data);
            }

            // Confirms the chunks reached the requested end; with no records this passes only when
            // len is 0.
            CheckIdenticalAddr(addr + len, curAdress);

            return dataList;
        }

        /// <summary>
        /// One parsed chunk of an UploadFlash stream, kept until the whole stream has been read and
        /// checked.
        /// </summary>
        class ReadFlashRecord
        {
            public uint ErrorCode { get; set; }
            public int Adress { get; set; }
            public int Length { get; set; }
            public string? Data { get; set; }
        }

        /// <summary>
        /// Any mismatch is reported as error 202 (0xCA), whose text is the general internal
        /// software error message.
        /// </summary>
        private void CheckIdenticalAddr(int addr1, int addr2)
        {
            if (addr1 != addr2)
            {
                var message = XMLTransportErrorCodes.GetErrorMessage(202);
                throw new TransportError(202, message);
            }
        }

        /// <summary>
        /// The same exchange as SendCommandAndWaitForResponse, with sendCommandGuard held for its
        /// whole duration, retries included.
        /// </summary>
        private string SendCommandAndWaitForResponseSafe(string command, int timeout)
        {
            lock (sendCommandGuard)
            {
                return SendCommandAndWaitForResponse(command, timeout);
            }
        }

        /// <summary>
        /// Sends the command up to WriteAttempts times. Each attempt runs a read loop through
        /// Utils.CallWithTimeout until a message has the command's ID or the nack ID. A matching
        /// reply is returned, a nack goes to HandleErrorResponse, and an empty attempt leads to the
        /// next send.
        /// </summary>
        private string SendCommandAndWaitForResponse(string command, int timeout)
        {
            for (var attemptCounter = 1; attemptCounter <= WriteAttempts; attemptCounter++)
            {
                SendMessage(command);

                string? result = null;

                Utils.CallWithTimeout(() =>
                {
                    string? response = null;
                    try
                    {
                        do
                        {
                            // Each read waits up to 10000 for one message. Messages with other
                            // IDs, acks included, are read past and dropped, so on this path acks
                            // give no progress and do not change the timeout.
                            response = GetMessage(10000);
                        } while (GetMessageID(response!) != GetMessageID(command) && GetMessageID(response!) != nackMessageID);
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the read loop is logged, and response keeps whatever
                        // it last held and becomes the result.
                        log.Error(ex.Message);
                        log.Error(ex.StackTrace);
                    }

                    result = response;
                    return;
                }, timeout);


                // A null result moves on to the next send. A non-matching result is either a nack
                // or a stray message, and HandleErrorResponse throws for a stray message.
                if (result != null)
                {
                    if (GetMessageID(result) == GetMessageID(command))
                    {
                        return result;
                    }
                    else
                    {
                        // Returns only for a CRC nack, which makes the loop send the command
                        // again.
                        HandleErrorResponse(result);
                    }
                }
            }

            // Reached after WriteAttempts attempts without a matching reply; the code carried is
            // INCORRECT_CRC (2) whatever ended the attempts.
            throw new NackResponseException("Failed to get the response from PB. Please, try reconnecting the device", (uint)NackResponses.INCORRECT_CRC);
        }

        /// <summary>
        /// Locks sendCommandGuard and matches replies by the ID that GetMessageID derives from the
        /// command text itself.
        /// </summary>
        private string SendCommandAndHandleResponseSafe(string command)
        {
            lock (sendCommandGuard)
            {
                return SendCommandAndHandleResponse(command, GetMessageID(command));
            }
        }

        /// <summary>
        /// Unlike the timeout-bounded path, the wait here is governed by HandleResponse: each ack
        /// extends it, so a slow command that keeps acking is not cut off. A null reply or a CRC
        /// nack leads to another send while WriteAttempts allows.
        /// </summary>
        private string SendCommandAndHandleResponse(string command, string commandMsgID)
        {
            // Checked once, before the first send.
            if (!serialPort_.IsOpen())
            {
                throw new TransportException("The PB device is not connected. Please, try connecting it first.");
            }

            for (int currentWriteAttempt = 1; currentWriteAttempt <= WriteAttempts; currentWriteAttempt++)
            {
                SendMessage(command);

                string? result = HandleResponse();

                if (result != null)
                {
                    if (GetMessageID(result) == commandMsgID)
                    {
                        return result;
                    }
                    else
                    {
                        HandleErrorResponse(result);
                    }
                }
            }

            throw new NackResponseException("Failed to get the response from PB. Please, try reconnecting the device", (uint)NackResponses.INCORRECT_CRC);
        }

        /// <summary>
        /// Waits for one non-ack reply. Each null read counts as one attempt; an ack resets the
        /// count and replaces the read timeout with the one it carries. Example with ReadAttempts
        /// 2: null, ack, null, null returns null after four reads, while null followed by a reply
        /// returns the reply.
        /// </summary>
        private string? HandleResponse()
        {
            // 10000 ms for the first read, the same unit the UploadFlash call marks for Read.
            uint timeout = 10000;
            string? response = null;

            int curReadAttempt = 0;
            while (curReadAttempt < ReadAttempts)
            {
                if (curReadAttempt > 0)
                {
                    log.Info("Attempt to read " + (curReadAttempt + 1) + " of " + ReadAttempts);
                }
                response = GetMessage((int)timeout);

                if (response != null)
                {
                    var messageID = GetMessageID(response);
                    if (messageID == ackMessageID)
                    {
                        HandleAckResponse(response, out timeout);
                        curReadAttempt = 0;
                        continue;
                        // there are some slow commands handled here
                        // so just reset the counter and keep waiting for slow response
                    }
                    break; // break if anything but ack
                }
                else
                {
                    curReadAttempt += 1;
                }
            }

            return response;
        }

        /// <summary>
        /// Parses an ack's new read timeout and progress steps and reports progress to the ack
        /// callback if one is registered. Returns the same timeout it writes to the out parameter.
        /// </summary>
        private uint HandleAckResponse(string response, out uint timeout)
        {
            uint total_percent_steps = 0;
            uint work_percent_steps = 0;

            IB30Commands.ack_ParseResponse(response, out timeout, out total_percent_steps, out work_percent_steps);

            // in some cases callbacks are not set, e.g. Finished
            if (total_percent_steps != 0 && callbackActionsDict_.ContainsKey(ackMessageID))
            {
                // The percentage uses integer division, e.g. 3 of 4 steps gives "75" and 1 of 3
                // gives "33". A total of 0 skips the report, which also avoids dividing by zero.
                callbackActionsDict_[ackMessageID].Invoke(((work_percent_steps * 100) / total_percent_steps).ToString());
            }

            return timeout;
        }

        /// <summary>
        /// Turns a non-matching reply into an exception. A non-nack message throws
        /// TransportException, a nack whose body cannot be parsed rethrows the parse error, and a
        /// parsed nack throws by its type. Only INCORRECT_CRC returns normally, which is how the
        /// send loops know to send again.
        /// </summary>
        private void HandleErrorResponse(string response)
        {
            log.Error("Handling error response");
            if (GetMessageID(response) != nackMessageID)
            {
                throw new TransportException("Unexpected response, try reconnecting the device");
            }

            uint errorType;
            try
            {
                IB30Commands.nack_ParseResponse(response, out errorType);
            }
            catch (Exception)
            {
                log.Error("Failed to parse error response: " + response);
                throw;
            }

            switch ((NackResponses)errorType)
            {
                case NackResponses.INCORRECT_FORMAT:
                    log.Error("Received NackResponses.INCORRECT_FORMAT");
                    throw new NackResponseException("Error 1001\n\n  Communication error. Try to restart \"CALVORO Programming Tool\" and reconnect\n  \"Programming Box\".", errorType);
                case NackResponses.RESPONSE_TOO_LONG:
                    log.Error("Received NackResponses.RESPONSE_TOO_LONG");
                    throw new NackResponseException("Error 1004\n\n  IB30 firmware error. Please, contact CALVORO.", errorType);
                case NackResponses.UNKNOWN_COMMAND:
                    log.Error("Received NackResponses.UNKNOWN_COMMAND");
                    throw new NackResponseException("Error 1003\n\n  Error. Try to restart \"CALVORO Programming Tool\" and reconnect \"Programming Box\".", errorType);
                case NackResponses.WRONG_ATTRIBUTE:
                    log.Error("Received NackResponses.WRONG_ATTRIBUTE");
                    throw new NackResponseException("Wrong command attribute", errorType);
                case NackResponses.INCORRECT_CRC:
                    log.Error("Incorrect CRC");
                    // No exception here: GetMultipleMessages then stops reading, while the send
                    // loops try again until WriteAttempts is used up.
                    break;
                case NackResponses.FIRMWARE_ERROR:
                    log.Error("Received NackResponses.FIRMWARE_ERROR");
                    throw new NackResponseException("Error 1006\n\n  IB30 firmware error. Please, contact CALVORO.", errorType);
                case NackResponses.PB_IS_BUSY:
                    log.Error("Received NackResponses.PB_IS_BUSY");
                    throw new NackResponseException("Error 1007\n\n  IB30 is busy. Try again later...", errorType);
                // Type values outside 1 to 7 get this generic exception instead of a
                // NackResponseException.
                default:
                    throw new TransportException("Communication error occured. Please, try to reconnect the device.");
            }
        }

        /// <summary>
        /// Only MessageID.ACK has a string form here; every other value throws.
        /// </summary>
        public string GetMessageID(MessageID messageCode)
        {
            if (messageCode == MessageID.ACK)
            {
                return ackMessageID;
            }
            else
            {
                throw new Exception("Unknown message ID");
            }
        }

        /// <summary>
        /// Derives the ID used to pair commands with replies: the root element name followed by the
        /// first attribute's value, where that attribute must be named cmd or resp. A command
        /// &lt;IB cmd='x'/&gt; and its reply &lt;IB resp='x' .../&gt; both give "IBx". Text that is
        /// not valid XML throws XmlException, which GetMessage catches.
        /// </summary>
        private string GetMessageID(string message)
        {
            var rootElement = XElement.Parse(message);
            if (rootElement.FirstAttribute.Name != "cmd" && rootElement.FirstAttribute.Name != "resp")
            {
                log.Error("Wrong XML message format: The first attribute should be either cmd of resp");
                throw new TransportException("Communication error occured. Please, try to reconnect the device.");
            }

            return rootElement.Name + rootElement.FirstAttribute.Value;
        }

        /// <summary>
        /// All three getters return this same object, so the interfaces share one link, one lock
        /// and one callback table.
        /// </summary>
        public IIB30Commands GetIB30Commands()
        {
            return this;
        }

        public IFelixCommands GetFelixCommands()
        {
            return this;
        }

        public IProgCommands GetProgCommands()
        {
            return this;
        }
    }

    /// <summary>
    /// Classifies device status codes and maps them to the texts XMLTransport puts into its
    /// exceptions.
    /// </summary>
    public static class XMLTransportErrorCodes
    {
        /// <summary>
        /// Must equal XMLTransport's proceedReadingErrorCode, since UploadFlash relies on Failed
        /// accepting mid-stream chunks that carry this code.
        /// </summary>
        private const uint proceedReadingErrorCode = 224;

        // we don"t consider 224 error code to be an error because it"s handled in the callback
        public static bool Failed(uint errorCode) => errorCode != 0x0 && errorCode != proceedReadingErrorCode;

        /// <summary>
        /// Only 0xD5 depends on the context: Compare and Program each get their own text. With any
        /// other context, 0xD5 falls to the general lookup, which has no case for it and returns
        /// "Unknown error code: 213".
        /// </summary>
        public static string GetErrorMessage(uint errorCode, ErrorContext context)
        {
            if (errorCode == 0xD5)
            {
                if (context == ErrorContext.Compare)
                {
                    return "The image in the target device does not match the stored image.";
                }
                else if (context == ErrorContext.Program)
                {
                    return "Cannot write data to target device correctly. The data in the device is corrupted after writing.\n Probably the target device is out of order.";
                }
            }
            return XMLTransportErrorCodes.GetErrorMessage(errorCode);
        }

        public static string GetErrorMessage(uint errorCode)
        {
            // Codes 1 to 19 (0x01 to 0x13) share one text that points to the CPU datasheet and
            // gives the code in decimal, e.g. 0x0A gives "...code 10 occurred...".
            if (errorCode >= 0x01 && errorCode <= 0x13)
            {
                return "The error with code " + errorCode + " occurred. Please, see CPU datasheet for details";
            }

            // Codes not listed, such as 0xCE, or 0xD5 without a context, end in the default text
            // with the code in decimal.
            switch (errorCode)
            {
                case 0x81:
                    return "Internal software error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB. Eventually please contact your local CALVORO representative.";
                case 0x82:
                    return "Internal software error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB. Eventually please contact your local CALVORO representative.";
                case 0x83:
                    return "Internal software error. Try to repower PB. Eventually please contact your local CALVORO representative.";
                case 0x84:
                    return "Internal data error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB or try to use different file for programming (The current file may be incorrect). Eventually please contact your local CALVORO representative.";
                case 0x85:
                    return "Internal software error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB. Eventually please contact your local CALVORO representative.";
                case 0x86:
                    return "Internal software error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB. Eventually please contact your local CALVORO representative.";
                case 0x87:
                    return "Internal software error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB. Eventually please contact your local CALVORO representative.";
                case 0x88:
                    return "PB hardware error. Try to disconnect all the cables from IB30, repower IB30, connect all the cables back and then reload file for programming (usually .lix file) to PB.";
                case 0x89:
                    return "File for programming is damaged. Try to restart \"CALVORO Programming Tool\", repower PB and reload file for programming (usually .lix file) to PB. Eventually please contact your local CALVORO representative.";
                case 0x8A:
                    return "Internal data error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB or try to use different file for programming (The current file may be incorrect). Eventually please contact your local CALVORO representative.";
                case 0x8B:
                    return "Internal data error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB or try to use different file for programming (The current file may be incorrect). Eventually please contact your local CALVORO representative.";
                case 0x8E:
                    return "Internal data error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB or try to use different file for programming. (The current file may be incorrect.). Eventually please contact your local CALVORO representative.";
                case 0x8F:
                    return "Internal data error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB or try to use different file for programming. (The current file may be incorrect.). Eventually please contact your local CALVORO representative.";
                case 0x90:
                    return "Internal software error. Try to restart \"CALVORO Programming Tool\", repower PB and reload file for programming (usually .lix file) to PB. Eventually please contact your local CALVORO representative.";
                case 0x91:
                    return "Internal software error. Try to restart \"CALVORO Programming Tool\", repower PB and reload file for programming (usually .lix file) to PB. Eventually please contact your local CALVORO representative.";
                case 0x92:
                    return "The file loaded exceed the memory available in your Programming Box. Please try with newer version Programming box and if the problem persists, please contact your local CALVORO representative.";
                case 0xC8:
                    return "Cannot detect device. Try to connect correct target device";
                case 0xC9:
                    return "Wrong target device. Try to connect correct target device";
                case 0xCA:
                    return "Internal software error. Try to restart \"CALVORO Programming Tool\", repower PB and reload file for programming (usually .lix file) to PB. Eventually please contact your local CALVORO representative.";
                case 0xCB:
                    return "Cannot unlock device. Try to replace the target device.";
                case 0xCC:
                    return "Cannot unlock device. Try to replace the target device.";
                case 0xCD:
                    return "Cannot erase device. Try to replace cable or the target device.";
                case 0xCF:
                    return "Cannot write device. Try to replace cable or the target device.";
                case 0xD0:
                    return "Cannot flash device. Try to replace cable or the target device.";
                case 0xD2:
                    return "Device is protected. Try to erase the target device first (using PC-based Programming Tool).";
                case 0xD3:
                    return "Incorrect file for programming. Try to use different file for programming. (The current file may be incorrect). Eventually please contact your local CALVORO representative.";
                case 0xD4:
                    return "Cannot read device. Try to replace cable or the target device.";
                case 0xD6:
                    return "Internal data error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB or try to use different file for programming. (The current file may be incorrect.). Eventually please contact your local CALVORO representative.";
                case 0xD7:
                    return "Cannot write device. Try to replace cable or the target device.";
                case 0xD8:
                    return "File for programming (usually .lix file) is not compatible with connected target device. The image size is bigger than the target device flash. Try to load different file for programming to PB or try to connect different target device.";
                case 0xD9:
                    return "Wrong target device. Try to connect correct target device.";
                case 0xDA:
                    return "Cannot erase device. Try to replace cable or the target device.";
                case 0xDB:
                    return "Device is protected. Try to erase the target device first.";
                case 0xDD:
                    return "Internal software error. Try to repower PB. Eventually please contact your local CALVORO representative.";
                case 0xDE:
                    return "Internal data error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB or try to use different file for programming. (The current file may be incorrect.). Eventually please contact your local CALVORO representative.";
                case 0xDF:
                    return "Internal data error. Try to restart \"CALVORO Programming Tool\" and reload file for programming (usually .lix file) to PB or try to use different file for programming (The current file may be incorrect). Eventually please contact your local CALVORO representative.";
                case 0xE1:
                    return "File for programming does not support this operation. Try to load different file for programming to PB.";
                case 0xE2:
                    return "Illegal operation for this type of target device. The device flash cannot be read.";
                case 0xE3:
                    return "Cannot read device. Try to replace cable or the target device.";
                case 0xE4:
                    return "The file for programming (.lix file) does not fit the target device (wrong preservation address).  Try to use different file for programming or connect correct target device. Eventually please contact your local CALVORO representative.";
                case 0xE5:
                    return "The file for programming (.lix file) does not fit the target device (wrong read address).  Try to use different file for programming, try to specify correct read address or try to connect correct target device. Eventually please contact your local CALVORO representative.";
                case 0xE6:
                    return "Device has no Hardware ID.";
                default:
                    return "Unknown error code: " + errorCode;
            }
        }
    }
}

/*
 * Frames GenericMessage objects inside a fixed SOAP envelope as ASCII text and reads them back.
 * Validate tells whether a received buffer holds a whole envelope yet, returning Incomplete while
 * more data may still come and Invalid when the text can't be a message. Parse turns a complete
 * buffer into a GenericMessage built from its single Message element. ComposeMessage wraps a
 * message's ToString output between the same start and end tags. ParseError keeps the reason for
 * the latest failure of Validate or Parse and is cleared when either succeeds.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ObvoFen.SocketLib
{
    public class SoapProtocol : IProtocol
    {
        /// <summary>
        /// The buffer must begin with exactly this text, compared ignoring case. Any leading
        /// whitespace, XML declaration or other namespace prefix therefore makes it Invalid.
        /// </summary>
        const string startTag_ = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>";
        const string endTag_ = "</soap:Body></soap:Envelope>";

        Encoding encoding_ = Encoding.ASCII;
        string parseError_;
        public enErrCode Validate(byte[] buffer, int length)
        {
            string stringBuffer = encoding_.GetString(buffer, 0, length);
            return Validate(stringBuffer);
        }

        enErrCode Validate(string buffer)
        {
            parseError_ = "";
            // A buffer shorter than the start tag could still grow into a valid one, so it counts
            // as Incomplete rather than Invalid.
            if (buffer.Length < startTag_.Length)
            {
                parseError_ = "Incomplete";
                return enErrCode.Incomplete;
            }


            if (buffer.StartsWith(startTag_, StringComparison.OrdinalIgnoreCase) == false)
            {
                parseError_ = "Initial tag not found";
                return enErrCode.Invalid;
            }


            // A buffer that starts correctly but does not yet end with the closing tags is treated
            // as still arriving.
            if (buffer.EndsWith(endTag_, StringComparison.OrdinalIgnoreCase) == false)
            {
                parseError_ = "Incomplete";
                return enErrCode.Incomplete;
            }

            try
            {
                // Only well-formedness is checked here, and the parsed tree is thrown away.
                XElement root = XElement.Parse(buffer);
                return enErrCode.Ok;
            }
            catch (System.Xml.XmlException ex)
            {
                parseError_ = ex.Message;
                Console.WriteLine(DateTime.Now.ToString() + ": Xml Exception...." + ex.Message);
            }
            catch (Exception ex)
            {
                parseError_ = ex.Message;
                Console.WriteLine(DateTime.Now.ToString() + ": Generic Exception...." + ex.Message);
            }
            return enErrCode.Invalid;
        }

        public bool Parse(byte[] buffer, int length, out GenericMessage msg)
        {
            string stringBuffer = encoding_.GetString(buffer, 0, length);
            return Parse(stringBuffer, out msg);
        }

        bool Parse(string buffer, out GenericMessage msg)
        {
            bool result = false;
            msg = new GenericMessage();

            try
            {
                XElement root = XElement.Parse(buffer);

                // Single throws when there are zero Message elements or more than one, and the
                // catch then turns that into a parse error.
                XElement sourceElem = root.Descendants("Message").Single();

                msg.Name = sourceElem.Attribute("Name").Value;
                if (sourceElem.Attribute("TimeStamp") != null)
                {
                    // Convert.ToDateTime uses the current culture, so the timestamp text must be
                    // in a form that culture accepts.
                    msg.TimeStamp = Convert.ToDateTime(sourceElem.Attribute("TimeStamp").Value);
                }

                var parElements = sourceElem.Elements("Parameter");
                foreach (var parElem in parElements)
                {
                    // A Parameter element missing any of Name, Type or Value throws, and the whole
                    // message fails.
                    msg.AddParameter(parElem.Attribute("Name").Value, parElem.Attribute("Type").Value, parElem.Attribute("Value").Value);
                }
                parseError_ = "";
                result = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.Now.ToString() + ": parsing error......" + ex.Message);
                parseError_ = ex.Message;
                // On failure, msg is replaced by a SystemErrorMessage with Result "ParseError" and
                // the exception text, so the caller still receives a message describing the error.
                msg = new SystemErrorMessage()
                {
                    Result = "ParseError",
                    Description = parseError_,
                };
                result = false;
            }

            return result;
        }

        public byte[] ComposeMessage(GenericMessage msg)
        {
            // ASCIIEncoding turns characters outside ASCII into question marks.
            ASCIIEncoding enc = new ASCIIEncoding();
            byte[] bytes;

            // The body is msg.ToString() as it is. For Parse to read it back, that text must
            // contain exactly one Message element.
            string xml = startTag_ + msg.ToString() + endTag_;

            bytes = enc.GetBytes(xml);
            return bytes;
        }

        public string ParseError
        {
            get { return parseError_; }
        }
    }
}

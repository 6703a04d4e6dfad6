using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SPCITrans
{
    /// <summary>
    /// This class holds configurable parameters.
    /// </summary>
    public class ParamSendValue
    {
        private const int MIN_SIZE = 3;
        /// <summary>
        /// The highest parameter ID value.
        /// </summary>
        public const int HIGHEST_PARAM_ID = 1023;

        private byte settingNumber;
        private ushort parameterId;
        private ushort arrayLength;
        private ushort arrayOffset;
        private byte[] settingValue;
        private byte[] bytes;

        private SettingType type = SettingType.Invalid;
        /// <summary>
        /// Gets or sets the type of a configurable parameter.
        /// </summary>
        /// <value>The type of a configurable parameter.</value>
        public SettingType Type
        {
            get { return type; }
            set { type = value; }
        }

        private SettingPageNumber pageNumber = SettingPageNumber.Invalid;
        /// <summary>
        /// Gets or sets the page number of a configurable parameter.
        /// </summary>
        /// <remarks>
        /// Page number refers to a defined group of parameters.
        /// </remarks>
        /// <value>The page number of a configurable parameter.</value>
        public SettingPageNumber PageNumber
        {
            get { return pageNumber; }
            set { pageNumber = value; }
        }
        /// <summary>
        /// Gets or sets the setting number.
        /// </summary>
        /// <remarks>
        /// Setting number refers to a paticular parameter within a defined group.
        /// </remarks>
        /// <value>The setting number.</value>
        public byte SettingNumber
        {
            get { return settingNumber; }
            set { settingNumber = value; }
        }
        /// <summary>
        /// Gets or sets the parameter identifier.
        /// </summary>
        /// <value>The parameter identifier.</value>
        public ushort ParameterId
        {
            get { return parameterId; }
            set { parameterId = value; }
        }
        /// <summary>
        /// Gets or sets the length of the array.
        /// </summary>
        /// <value>The length of the array.</value>
        public ushort ArrayLength 
        {
            get { return arrayLength; }
            set { arrayLength = value; }
        }
        /// <summary>
        /// Gets or sets the array offset.
        /// </summary>
        /// <value>The array offset.</value>
        public ushort ArrayOffset 
        { 
            get { return arrayOffset; } 
            set { arrayOffset = value; } 
        }
        /// <summary>
        /// Gets or set the setting value of a parameter.
        /// </summary>
        /// <value>The setting value of a parameter.</value>
        public byte[] SettingValue
        {
            get { return settingValue; }
            set { settingValue = value; }
        }
        /// <summary>
        /// Constructs a new ParamSendValue instance with default values.
        /// </summary>
        public ParamSendValue()
        {
            type = SettingType.Invalid;
            bytes = null; 
            settingValue = null;
            pageNumber = SettingPageNumber.Invalid;
            settingNumber = 0;
            parameterId = 0xFFFF;
        }

        /// <summary>
        /// Constructs a new ParamSendValue instance
        /// </summary>
        /// <param name="paramId">The parameter id.</param>
        /// <param name="paramType">Type of the parameter.</param>
        /// <param name="paramValue">A byte array representing the setting value of a parameter</param>
        public ParamSendValue(ushort paramId, SettingType paramType, byte[] paramValue)
        {
            parameterId = paramId;
            type = paramType;
            settingValue = paramValue;
            bytes = null;
            pageNumber = SettingPageNumber.Invalid;
            settingNumber = 0;
        }
        /// <summary>
        /// Creates a new ParamSendValue from the provided buffer.
        /// </summary>
        /// <remarks>
        /// If the operation is successful, the bytes are processed into a ParamSendValue and returned as a out parameter.
        /// If the operation encounters an error, the contents of the information parameter are undefined.
        /// </remarks>
        /// <param name="buffer">The buffer.</param>
        /// <param name="startIndex">The start index in the buffer.</param>
        /// <param name="length">The length of the buffer.</param>
        /// <param name="psv">A ParamSendValue instance created sucessfully.</param>
        /// <returns>Whether or not the ParamSendValue was created successfully.</returns>
        public static bool CreateParamSendValue(byte[] buffer, int startIndex, int length, out ParamSendValue psv)
        {
            psv = new ParamSendValue();
            try
            {
                if (buffer == null)
                    return false;
                if (buffer.Length < startIndex + length)
                    return false;
                if (length < MIN_SIZE)
                    return false;

                // The top three bits of the first byte hold the setting type and the low five bits
                // hold the page, so 0x41 is type 2 on page 1.
                byte typeIndex = (byte)(buffer[startIndex] >> 5);
                // Only type values 0 to 2 are accepted, which assumes SettingType numbers
                // ByteType, WordType and ArrayType from 0 upward.
                if (typeIndex <= 2)
                {
                    psv.type = (SettingType)typeIndex;
                }
                else
                {
                    psv.type = SettingType.Invalid;
                    return false; //return as soon as we find an unsupported setting type
                }

                int dataLength = 0;
                // Each encoded setting is a two-byte header (type/page, setting number) followed
                // by its data: one byte for a byte setting, two for a word, and for an array a
                // 16-bit length, a 16-bit offset and then the elements.
                switch (psv.type)
                {
                    case SettingType.ByteType:
                    {
                        dataLength = 3;
                    }
                    break;
                    case SettingType.WordType:
                    {
                        dataLength = 4;
                    }
                    break;
                    case SettingType.ArrayType:
                    {
                        // BitConverter reads in the machine's byte order, which on little-endian
                        // hosts matches the low-byte-first length written by GenerateContentField.
                        psv.arrayLength = BitConverter.ToUInt16(buffer, startIndex + 2);
                        // The offset is read as the length is, low byte first, as
                        // GenerateContentField writes it.
                        psv.arrayOffset = BitConverter.ToUInt16(buffer, startIndex + 4);
                        // An array of 10 elements with its six-byte header occupies 16 bytes.
                        dataLength = 6 + psv.arrayLength;
                    }
                    break;
                }

                // A declared length that runs past the supplied range rejects the entry instead of
                // reading into the next one.
                if (dataLength > length)
                    return false;

                //copy the bytes of the current ParamSendValue into its corresponding member
                psv.bytes = new byte[dataLength];
                // The raw bytes are kept so the caller can step past exactly this entry.
                Array.Copy(buffer, startIndex, psv.bytes, 0, dataLength);

                //initialize the PageNum, SettingNum and parameterId fields of this ParamSendValue object
                byte pageIndex = (byte)(buffer[startIndex] & 0x1F);
                if (pageIndex <= 3)
                {
                    psv.pageNumber = (SettingPageNumber)pageIndex;
                }
                else
                {
                    psv.pageNumber = SettingPageNumber.Invalid;
                    return false; //return as soon as we find an unsupported setting page
                }

                psv.settingNumber = buffer[startIndex + 1];
                // The parameter ID joins page and setting number, so page 2 setting 5 gives 2 *
                // 256 + 5 = 517.
                psv.parameterId = (ushort)((byte)psv.pageNumber * 256 + psv.settingNumber);

                switch (psv.type)
                {
                    case SettingType.ByteType:
                        psv.settingValue = new byte[1] { buffer[startIndex + 2] };
                        break;
                    case SettingType.ArrayType:
                        psv.settingValue = new byte[dataLength - 6];
                        Array.Copy(buffer, startIndex+6, psv.settingValue, 0, dataLength-6);
                        break;
                    case SettingType.WordType:
                        psv.settingValue = new byte[2] { buffer[startIndex + 2], buffer[startIndex + 3] };
                        break;
                    default:
                        return false; //return as soon as we find an unsupported setting type
                }

                return true;
            }
            catch (Exception e)
            {
                SpciTrans.Log(e.Message);
                SpciTrans.Log(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Creates multiple new ParamSendValue instances from the provided buffer.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="startIndex">The start index.</param>
        /// <param name="length">The length.</param>
        /// <param name="paramSendValues">A dictionary of parameter IDs mapped to ParamSendValue instances.</param>
        /// <returns>A bool value indicatiing whether or not the ParamSendValues were created successfully.</returns>
        public static bool CreateParamSendValues(byte[] buffer, int startIndex, int length, ref Dictionary<ushort, ParamSendValue> paramSendValues)
        {
            if (buffer == null)
                return false;
            if (buffer.Length < startIndex + length)
                return false;

            ParamSendValue psv = new ParamSendValue();

            try
            {
                // Entries are decoded back to back until one fails to decode or fewer than
                // MIN_SIZE bytes remain; a failed entry stops the loop but still returns true.
                while (CreateParamSendValue(buffer, startIndex, length, out psv))
                {
                    if (!paramSendValues.ContainsKey(psv.parameterId))
                    {
                        paramSendValues.Add(psv.parameterId, psv);
                    }
                    else //handles sequences of multiple array type ParamSendValues for the same ID
                    {
                        // Repeated array IDs are fragments of one setting: offset zero starts a
                        // fresh value and a nonzero offset is merged into the stored one.
                        if (psv.Type == SettingType.ArrayType)
                        {
                            if (psv.ArrayOffset == 0)
                            {
                                if (paramSendValues.Remove(psv.parameterId))
                                {
                                    paramSendValues.Add(psv.parameterId, psv);
                                }
                            }
                            else
                            {
                                ParamSendValue tempPsv;
                                if (paramSendValues.TryGetValue(psv.ParameterId, out tempPsv))
                                {
                                    // The merged length is the stored length plus this fragment's
                                    // length, which equals the whole array only when fragments
                                    // arrive in order without gaps.
                                    ushort tempLength = (ushort)(tempPsv.ArrayLength + psv.ArrayLength);
                                    byte[] newValue = new byte[tempLength];
                                    Array.Copy(tempPsv.SettingValue, 0, newValue, 0, tempPsv.ArrayLength);
                                    // The fragment is placed at its own offset, so a 100-byte
                                    // first part and a 50-byte part at offset 100 give 150 bytes.
                                    Array.Copy(psv.SettingValue, 0, newValue, psv.ArrayOffset, psv.ArrayLength);
                                    tempPsv.SettingValue = newValue;
                                    tempPsv.ArrayLength = tempLength;
                                }
                            }
                        }
                        else if (paramSendValues.Remove(psv.parameterId))
                        {
                            paramSendValues.Add(psv.parameterId, psv);
                        }
                    }
                    // The step uses the raw bytes of the entry just decoded so the next entry
                    // starts right after it.
                    startIndex += psv.bytes.Length;
                    length -= psv.bytes.Length;
                    if (length < MIN_SIZE)
                        break;
                }
            }
            catch(Exception e)
            {
                SpciTrans.Log(e.Message);
                SpciTrans.Log(e.StackTrace);
                SpciTrans.Log(psv.ToString());
                return false;
            }
                        
            return true;
        }
        /// <summary>
        /// Generates the Content Field of a packet.
        /// </summary>
        /// <remarks>
        /// If the operation is successful, a ContentType and other fields are defined and combined to produce a Content Field of a packet.
        /// If the operation encounters an error, the contents of the information parameter are undefined.
        /// </remarks>
        /// <param name="content">The array of bytes containing the result of the operation.</param>
        /// <returns>Whether or not the Content Field was generated successfully.</returns>
        public bool GenerateContentField(out byte[] content)
        {
            content = null;
            try
            {
                if (settingValue == null)
                    return false;
                if (this.type == SettingType.Invalid)
                    return false;
                if (this.parameterId > HIGHEST_PARAM_ID)
                    return false;

                ParamRequest paramReq;
                // Page and setting number come from the parameter lookup and overwrite whatever
                // the instance held before encoding.
                if (!ParamRequest.GetParamRequest(parameterId, out paramReq))
                    return false;

                pageNumber = paramReq.PageNumber;
                settingNumber = paramReq.SettingNumber;

                int dataLength = 0;
                switch (this.type)
                {
                    case SettingType.ByteType:
                        {
                            dataLength = 3;
                            this.bytes = new byte[dataLength];
                            this.bytes[2] = settingValue[0];
                        }
                        break;
                    case SettingType.ArrayType:
                        {
                            // The array length is stored in 16 bits, so a value longer than 65535
                            // bytes would wrap.
                            arrayLength = (ushort)settingValue.Length;
                            arrayOffset = 0;
                            dataLength = 6 + arrayLength;
                            this.bytes = new byte[dataLength];
                            this.bytes[2] = (byte)(arrayLength & 0xFF);
                            this.bytes[3] = (byte)(arrayLength >> 8);
                            this.bytes[4] = (byte)(arrayOffset & 0xFF);
                            this.bytes[5] = (byte)(arrayOffset >> 8);
                            Array.Copy(settingValue, 0, this.bytes, 6, arrayLength);
                        }
                        break;
                    case SettingType.WordType:
                        {
                            dataLength = 4;
                            this.bytes = new byte[dataLength];
                            this.bytes[2] = settingValue[0];
                            this.bytes[3] = settingValue[1];
                        }
                        break;
                    default:
                        return false; //return as soon as we find an unsupported setting type
                }

                // The type goes into the top three bits and the page into the low five, the
                // inverse of the decoding in CreateParamSendValue.
                this.bytes[0] = (byte)(((byte)this.type << 5) + (byte)pageNumber);
                this.bytes[1] = settingNumber;
                content = this.bytes;
                return true;
            }
            catch (Exception e)
            {
                SpciTrans.Log(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Generates the Content Field using ParamSendValues.
        /// </summary>
        /// <param name="paramSendValueList">The ParamSendValue list.</param>
        /// <param name="dataContent">The array of bytes containing the result of the operation.</param>
        /// <returns>Whether or not the Content Field was generated successfully.</returns>
        public static bool GenerateContentField(List<ParamSendValue> paramSendValueList, out byte[] dataContent)
        {
            return GenerateContentField(paramSendValueList, 0, paramSendValueList.Count, out dataContent);
        }
        /// <summary>
        /// Generates the Content Field using ParamSendValues.
        /// </summary>
        /// <param name="paramSendValueList">The ParamSendValue list.</param>
        /// <param name="startIndex">The starting index of the paramSendValue list.</param>
        /// <param name="count">The length of the paramSendValue list.</param>
        /// <param name="dataContent">The array of bytes containing the result of the operation.</param>
        /// <returns>Whether or not the Content Field was generated successfully.</returns>
        public static bool GenerateContentField(List<ParamSendValue> paramSendValueList, int startIndex, int count, out byte[] dataContent)
        {
            dataContent = null;
            try
            {
                if (paramSendValueList.Count < startIndex + count)
                    return false;

                List<byte[]> buffers = new List<byte[]>();
                byte[] bytes;
                int dataLength = 0;
                // Entries that fail to encode are skipped silently, so the result can hold fewer
                // settings than requested.
                for (int i = startIndex; i < startIndex + count; i++)
                {
                    if (paramSendValueList[i].GenerateContentField(out bytes))
                    {
                        buffers.Add(bytes);
                        dataLength = dataLength + bytes.Length;
                    }
                }

                dataContent = new byte[dataLength];
                // The output array is allocated before this check, so a caller still receives an
                // empty or short array along with false.
                if (dataLength < MIN_SIZE)
                    return false;
                int bufferCount = buffers.Count;
                int dstOffset = 0;
                for (int i = 0; i < bufferCount; i++)
                {
                    Array.Copy(buffers[i], 0, dataContent, dstOffset, buffers[i].Length);
                    dstOffset = dstOffset + buffers[i].Length;
                }
                return true;
            }
            catch (Exception e)
            {
                SpciTrans.Log(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Generates the multi packet content fields.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="paramSendValueList">The parameter send value list.</param>
        /// <param name="contentFields">A list of ParamSendValue content fields to be generated.</param>
        /// <param name="multiPktContentFields">Additional content fields to be generated; only used if a packet's generated content field size exceeds the SPCI Transport's maximum packet size.</param>
        /// <returns>Whether or not the multi packet content fields were generated successfully.</returns>
        internal static bool GenerateMultiPacketContentFields(SerialCommContext context,
                                                                List<ParamSendValue> paramSendValueList,
                                                                out List<byte[]> contentFields, 
                                                                out List<List<byte[]>> multiPktContentFields)
        {
            contentFields = new List<byte[]>();
            multiPktContentFields = new List<List<byte[]>>();

            if (paramSendValueList == null)
                return false;
            if (paramSendValueList.Count == 0)
                return false;

            int maxPktSize = context.Capability.maxPacketSize;
            // Ten bytes of each packet are reserved outside the data field, so a 64-byte packet
            // leaves 54 bytes for content.
            int maxDataFieldLength = maxPktSize - Packet.NON_DATA_LENGTH - Packet.CRC_LENGTH;

            int count = paramSendValueList.Count;

            byte[] spciPktDataField = new byte[SpciTrans.MAX_DATAFIELD_SIZE];
            int spciPktLength = 0;
            
            try
            {
                byte[] contentField;
                for (int i = 0; i < count; i++)
                {
                    if (paramSendValueList[i].GenerateContentField(out contentField))
                    {
                        //Check if the content field's length does not exceed the max packet size
                        if (spciPktLength + contentField.Length <= maxDataFieldLength)
                        {
                            Array.Copy(contentField, 0, spciPktDataField, spciPktLength, contentField.Length);
                            spciPktLength += contentField.Length;
                        }
                        else
                        {
                            //Check if there's something in the current data field to store in the packet
                            if (spciPktLength > 0)
                            {
                                //This packet's size exceeds the packet size and therefore must be stored,
                                //  then a new SPCI packet created to store the remaining data
                                byte[] tempBuffer = new byte[spciPktLength];
                                Array.Copy(spciPktDataField, 0, tempBuffer, 0, spciPktLength);
                                contentFields.Add(tempBuffer);
                                spciPktLength = 0;
                            }

                            //Check if the single parameter content field exceeds the maximum packet size
                            if (contentField.Length <= maxDataFieldLength)
                            {
                                Array.Copy(contentField, 0, spciPktDataField, 0, contentField.Length);
                                spciPktLength = contentField.Length;
                            }
                            else
                            {
                                //Oversized content field needs to be split up into multiple content fields
                                //that do not exceed the maximum packet size, and stored in multiPktContentFields
                                List<byte[]> multiPacketFields = new List<byte[]>();
                                // Integer division counts only full fields; any remainder goes
                                // into the tail fragment below.
                                int pktCount = contentField.Length / maxDataFieldLength;
                                int cpyIndex = 0;
                                for (int j = 1; j <= pktCount; j++)
                                {
                                    byte[] tempBuffer = new byte[maxDataFieldLength];

                                    // The first fragment keeps the original six-byte header and
                                    // offset zero, and only its length is rewritten to the bytes
                                    // the fragment carries.
                                    if (j == 1)
                                    {
                                        Array.Copy(contentField, cpyIndex, tempBuffer, 0, maxDataFieldLength);
                                        tempBuffer[2] = (byte)((maxDataFieldLength - 6) & 0xFF);
                                        tempBuffer[3] = (byte)((maxDataFieldLength - 6) >> 8);
                                        cpyIndex = cpyIndex + maxDataFieldLength;
                                    }
                                    else
                                    {
                                        Array.Copy(contentField, 0, tempBuffer, 0, 2);
                                        tempBuffer[2] = (byte)((maxDataFieldLength - 6) & 0xFF);
                                        tempBuffer[3] = (byte)((maxDataFieldLength - 6) >> 8);
                                        // Later fragments copy the two-byte header, and cpyIndex -
                                        // 6 turns the position in the encoded field back into an
                                        // element offset.
                                        tempBuffer[4] = (byte)((cpyIndex - 6) & 0xFF);
                                        tempBuffer[5] = (byte)((cpyIndex - 6) >> 8);
                                        Array.Copy(contentField, cpyIndex, tempBuffer, 6, maxDataFieldLength - 6);
                                        // After the first fragment each one carries
                                        // maxDataFieldLength - 6 elements, so with a 54-byte field
                                        // the offsets are 0, 48, 96 and so on.
                                        cpyIndex = cpyIndex + maxDataFieldLength - 6;
                                    }


                                    multiPacketFields.Add(tempBuffer);
                                }

                                // With a 54-byte field and 130 encoded bytes (124 elements), two
                                // full fragments carry 48 elements each and this tail carries the
                                // last 28 at offset 96.
                                if (cpyIndex < contentField.Length)
                                {
                                    int byteLengthRemaining = contentField.Length - cpyIndex;
                                    byte[] tempBuffer = new byte[byteLengthRemaining + 6];
                                    Array.Copy(contentField, 0, tempBuffer, 0, 2);
                                    tempBuffer[2] = (byte)((byteLengthRemaining) & 0xFF);
                                    tempBuffer[3] = (byte)((byteLengthRemaining) >> 8);
                                    tempBuffer[4] = (byte)((cpyIndex - 6) & 0xFF);
                                    tempBuffer[5] = (byte)((cpyIndex - 6) >> 8);
                                    Array.Copy(contentField, cpyIndex, tempBuffer, 6, byteLengthRemaining);
                                    multiPacketFields.Add(tempBuffer);
                                }

                                // Each oversized setting gets its own list of fragments, kept
                                // apart from the packed content fields.
                                multiPktContentFields.Add(multiPacketFields);
                            }
                        }
                    }
                }

                //If anything remains in the current data field, store it in a seperate packet
                if (spciPktLength > 0)
                {
                    byte[] tempBuffer = new byte[spciPktLength];
                    Array.Copy(spciPktDataField, 0, tempBuffer, 0, spciPktLength);
                    contentFields.Add(tempBuffer);
                    spciPktLength = 0;
                }

                return true;
            }
            catch (Exception e)
            {
                SpciTrans.Log(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Returns a string representation of the current instance.
        /// </summary>
        /// <returns>A string representation of the current instance.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("ParameterId = ");
            sb.Append(parameterId);
            sb.Append(", Type = ");
            sb.Append(type);
            sb.Append(", SettingPage = ");
            sb.Append(pageNumber);
            sb.Append(", SettingNumber = ");
            sb.Append(settingNumber);

            if (type == SettingType.ArrayType)
            {
                sb.Append(", Array Length = ");
                sb.Append(arrayLength);
                sb.Append(", Array Offset = ");
                sb.Append(arrayOffset);
            }

            sb.Append(", Value = ");
            // A null SettingValue makes this throw, and CreateParamSendValues calls this inside
            // its catch block.
            int len = settingValue.Length;
            for (int i = 0; i < len; i++)
            {
                sb.Append(settingValue[i]);
                sb.Append(" ");
            }
            return sb.ToString();
        }
    }
}

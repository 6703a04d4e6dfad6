namespace SPCITrans
{
    /// <summary>
    /// Encapsulates the parameter page number and setting number parts of a paramter buffer request
    /// </summary>
    public class ParamRequest
    {
        /// <summary>
        /// Maximum number of parameters per page
        /// </summary>
        private const int MAX_PARAMS_PER_PAGE = 256;

        /// <summary>
        /// Parameter page number
        /// </summary>
        private SettingPageNumber pageNumber;
        /// <summary>
        /// Parameter setting number
        /// </summary>
        private byte settingNumber;

        /// <summary>
        /// Parameter page number
        /// </summary>
        public SettingPageNumber PageNumber
        {
            get
            {
                return pageNumber;
            }
        }

        /// <summary>
        /// Parameter setting number
        /// </summary>
        public byte SettingNumber
        {
            get
            {
                return settingNumber;
            }
        }

        /// <summary>
        /// Creates a ParamRequest
        /// </summary>
        /// <param name="paramId">Parameter number</param>
        /// <param name="paramRequest">Out parameter representing this object</param>
        /// <returns>Returns true of successful, false otherwise</returns>
        public static bool GetParamRequest(ushort paramId, out ParamRequest paramRequest)
        {
            paramRequest = new ParamRequest();

            // The setting number is the low byte of the id. For example, parameter 600 gives page
            // 512To767 and setting 88.
            paramRequest.settingNumber = (byte)(paramId % MAX_PARAMS_PER_PAGE);

            // Each page covers 256 consecutive ids, up to 1023. Higher ids give Invalid and false,
            // but paramRequest is still returned, not null.
            if (paramId <= 0xFF)
            {
                paramRequest.pageNumber = SettingPageNumber.Param0To255;
            }
            else if(paramId >= MAX_PARAMS_PER_PAGE && paramId <= 0x1FF)
            {
                paramRequest.pageNumber = SettingPageNumber.Param256To511;
            }
            else if(paramId >= 512 && paramId <= 0x2FF)
            {
                paramRequest.pageNumber = SettingPageNumber.Page512To767;
            }
            else if(paramId >= 768 && paramId <= 0x3FF)
            {
                paramRequest.pageNumber = SettingPageNumber.Page768To1023;
            }

            else
            {
                paramRequest.pageNumber = SettingPageNumber.Invalid;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ParamRequest()
        {

        }

    }
}

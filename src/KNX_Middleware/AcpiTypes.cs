/*
 * Declares three enums for the middleware: ten-bit codes in AcpiTypes, scan modes in ScanTypes and
 * status values in ResultCodes. Each member carries the OriginalName attribute from
 * Google.Protobuf.Reflection, which records the value's name as written in a .proto schema while
 * the C# member keeps its own spelling. Every enum gives zero to a named member, so a field left
 * at its default reads as ApciValueRead, ScanDefault or ResultcodeOk rather than as an unnamed
 * number.
 */
using Google.Protobuf.Reflection;

namespace KNX_Middleware
{
    /// <summary>
    /// Values are written in binary so their ten-bit layout shows; the largest ten-bit value is
    /// 0b1111111111 = 1023. Casting a number that no member holds to AcpiTypes does not throw; it
    /// yields an unnamed value for which Enum.IsDefined returns false.
    /// </summary>
    public enum AcpiTypes
    {
        /// <summary>
        /// Here the code sits in the top four bits and the low six stay zero: ApciValueResponse
        /// 0b0001000000 is 1 &lt;&lt; 6 = 64, and ApciValueWrite is 2 &lt;&lt; 6 = 128.
        /// </summary>
        [OriginalName("ApciValueRead")]
        ApciValueRead = 0b0000000000,
        [OriginalName("ApciValueResponse")]
        ApciValueResponse = 0b0001000000,
        [OriginalName("ApciValueWrite")]
        ApciValueWrite = 0b0010000000,

        /// <summary>
        /// The same four-bit pattern continues: 3, 4 and 5 shifted left by six give 192, 256 and
        /// 320 for the write, read and response below.
        /// </summary>
        [OriginalName("ApciPhysAddrWrite")]
        ApciPhysAddrWrite = 0b0011000000,
        [OriginalName("ApciPhysAddrRead")]
        ApciPhysAddrRead = 0b0100000000,
        [OriginalName("ApciPhysAddrResponse")]
        ApciPhysAddrResponse = 0b0101000000,

        // Network Layer Parameter
        [OriginalName("ApciNetworkParameterRead")]
        ApciNetworkParameterRead = 0b1111011010,
        [OriginalName("ApciNetworkParameterResponse")]
        ApciNetworkParameterResponse = 0b1111011011,
        /// <summary>
        /// The serial-number variants take 0b1111011100 to 0b1111011110, that is 988 to 990,
        /// directly after the network parameter read and response at 986 and 987.
        /// </summary>
        [OriginalName("ApciPhysAddrSnoRead")]
        ApciPhysAddrSnoRead = 0b1111011100,
        [OriginalName("ApciPhysAddrSnoResponse")]
        ApciPhysAddrSnoResponse = 0b1111011101,
        [OriginalName("ApciPhysAddrSnoWrite")]
        ApciPhysAddrSnoWrite = 0b1111011110,

        /// <summary>
        /// The domain address codes count on from 992 to 995; ApciNetworkParameterWrite at 996
        /// follows them instead of sitting beside the read and response at 986 and 987.
        /// </summary>
        [OriginalName("ApciDomainAddrWrite")]
        ApciDomainAddrWrite = 0b1111100000,
        [OriginalName("ApciDomainAddrRead")]
        ApciDomainAddrRead = 0b1111100001,
        [OriginalName("ApciDomainAddrResponse")]
        ApciDomainAddrResponse = 0b1111100010,
        [OriginalName("ApciDomainAddrSelectiveRead")]
        ApciDomainAddrSelectiveRead = 0b1111100011,

        [OriginalName("ApciNetworkParameterWrite")]
        ApciNetworkParameterWrite = 0b1111100100,

        /// <summary>
        /// Link services take 997 to 999, and the domain serial-number block after them starts at
        /// 0b1111101100 = 1004.
        /// </summary>
        [OriginalName("ApciLinkRead")]
        ApciLinkRead = 0b1111100101,
        [OriginalName("ApciLinkResponse")]
        ApciLinkResponse = 0b1111100110,
        [OriginalName("ApciLinkWrite")]
        ApciLinkWrite = 0b1111100111,

        // Domain Broadcast
        [OriginalName("ApciDomainAddressSerialNumberRead")]
        ApciDomainAddressSerialNumberRead = 0b1111101100,
        [OriginalName("ApciDomainAddressSerialNumberResponse")]
        ApciDomainAddressSerialNumberResponse = 0b1111101101,
        [OriginalName("ApciDomainAddressSerialNumberWrite")]
        ApciDomainAddressSerialNumberWrite = 0b1111101110,
        [OriginalName("ApciDomainAddressSerialNumberInfoReport")]
        ApciDomainAddressSerialNumberInfoReport = 0b1111101111,

        /* System Netork Layer Parameter Protocol */
        [OriginalName("ApciSystemNetworkParameterRead")]
        ApciSystemNetworkParameterRead = 0b0111001000,
        /// <summary>
        /// ApciSystemNetworkParameterRead is 0b0111001000 = 456, so this response is 457 and the
        /// write below is 458.
        /// </summary>
        [OriginalName("ApciSystemNetworkParameterResponse")]
        ApciSystemNetworkParameterResponse = 0b0111001001,
        [OriginalName("ApciSystemNetworkParameterWrite")]
        ApciSystemNetworkParameterWrite = 0b0111001010,

        /// <summary>
        /// ApciMaskVersionRead is 12 &lt;&lt; 6 = 768 and its response 13 &lt;&lt; 6 = 832, again
        /// with the low six bits clear.
        /// </summary>
        [OriginalName("ApciMaskVersionRead")]
        ApciMaskVersionRead = 0b1100000000,
        [OriginalName("ApciMaskVersionResponse")]
        ApciMaskVersionResponse = 0b1101000000,
        [OriginalName("ApciRestart")]
        ApciRestart = 0b1110000000,
        /// <summary>
        /// ApciRestart is 14 &lt;&lt; 6 = 896; setting the lowest bit gives ApciConfirmedRestart at
        /// 897.
        /// </summary>
        [OriginalName("ApciConfirmedRestart")]
        ApciConfirmedRestart = 0b1110000001,
        /// <summary>
        /// The response differs from ApciConfirmedRestart only in bit 5: 0b1110100001 is 897 + 32 =
        /// 929.
        /// </summary>
        [OriginalName("ApciConfirmedRestartResponse")]
        ApciConfirmedRestartResponse = 0b1110100001,


        /// <summary>
        /// The C# names are ApciAdcread and ApciAdcresponse while OriginalName keeps the schema
        /// spellings, so code must use the C# names. Their values are 6 &lt;&lt; 6 = 384 and 7
        /// &lt;&lt; 6 = 448.
        /// </summary>
        [OriginalName("ApciADCRead")]
        ApciAdcread = 0b0110000000,
        [OriginalName("ApciADCResponse")]
        ApciAdcresponse = 0b0111000000,

        // User Authentification System
        [OriginalName("ApciAuthenticateRequest")]
        ApciAuthenticateRequest = 0b1111010001,
        /// <summary>
        /// ApciAuthenticateRequest is 0b1111010001 = 977, so this response is 978 and the key
        /// request and response follow at 979 and 980.
        /// </summary>
        [OriginalName("ApciAuthenticateResponse")]
        ApciAuthenticateResponse = 0b1111010010,
        [OriginalName("ApciSetKeyRequest")]
        ApciSetKeyRequest = 0b1111010011,
        [OriginalName("ApciSetKeyResponse")]
        ApciSetKeyResponse = 0b1111010100,

        /// <summary>
        /// Memory read, response and write are 8, 9 and 10 shifted left by six: 512, 576 and 640.
        /// </summary>
        [OriginalName("ApciMemoryRead")]
        ApciMemoryRead = 0b1000000000,
        [OriginalName("ApciMemoryResponse")]
        ApciMemoryResponse = 0b1001000000,
        [OriginalName("ApciMemoryWrite")]
        ApciMemoryWrite = 0b1010000000,

        /// <summary>
        /// ApciUmemoryRead is 11 &lt;&lt; 6 = 704, but its siblings use the low bits instead:
        /// response 705, write 706 and bit write 708.
        /// </summary>
        [OriginalName("ApciUMemoryRead")]
        ApciUmemoryRead = 0b1011000000,
        [OriginalName("ApciUMemoryResponse")]
        ApciUmemoryResponse = 0b1011000001,
        [OriginalName("ApciUMemoryWrite")]
        ApciUmemoryWrite = 0b1011000010,
        [OriginalName("ApciUMemoryWriteBit")]
        ApciUmemoryWriteBit = 0b1011000100,

        /// <summary>
        /// 0b1111010000 is 976, one below ApciAuthenticateRequest at 977.
        /// </summary>
        [OriginalName("ApciMemoryBitWrite")]
        ApciMemoryBitWrite = 0b1111010000,

        /// <summary>
        /// The extended memory codes 507 to 510 have bit 9 clear, so they lie just below
        /// ApciMemoryRead at 8 &lt;&lt; 6 = 512.
        /// </summary>
        [OriginalName("ApciMemoryExtendedWrite")]
        ApciMemoryExtendedWrite = 0b0111111011, // 507
        [OriginalName("ApciMemoryExtendedWriteResponse")]
        ApciMemoryExtendedWriteResponse = 0b0111111100, // 508

        [OriginalName("ApciMemoryExtendedRead")]
        ApciMemoryExtendedRead = 0b0111111101, //509
        [OriginalName("ApciMemoryExtendedReadResponse")]
        ApciMemoryExtendedReadResponse = 0b0111111110, //510

        /* PropertyValue Services */
        [OriginalName("ApciFunctionPropertyCommand")]
        ApciFunctionPropertyCommand = 0b1011000111, // 711
        [OriginalName("ApciFunctionPropertyStateRead")]
        ApciFunctionPropertyStateRead = 0b1011001000, //712
        [OriginalName("ApciFunctionPropertyStateResponse")]
        ApciFunctionPropertyStateResponse = 0b1011001001, //713

        /// <summary>
        /// Property services fill 981 to 985 without a gap; 986 belongs to ApciNetworkParameterRead
        /// further up, so members are not listed in numeric order.
        /// </summary>
        [OriginalName("ApciPropertyRead")]
        ApciPropertyRead = 0b1111010101, //981
        [OriginalName("ApciPropertyResponse")]
        ApciPropertyResponse = 0b1111010110, //982
        [OriginalName("ApciPropertyWrite")]
        ApciPropertyWrite = 0b1111010111, //983
        [OriginalName("ApciPropertyDescRead")]
        ApciPropertyDescRead = 0b1111011000, //984
        [OriginalName("ApciPropertyDescResponse")]
        ApciPropertyDescResponse = 0b1111011001, //985


        /// <summary>
        /// Extended property codes run from 460 to 467, and the extended function property codes
        /// below carry on at 468 to 470 with no gap between the groups.
        /// </summary>
        [OriginalName("ApciPropertyExtValueRead")]
        ApciPropertyExtValueRead = 0b0111001100, // 460
        [OriginalName("ApciPropertyExtValueResponse")]
        ApciPropertyExtValueResponse = 0b0111001101, // 461
        [OriginalName("ApciPropertyExtValueWriteCon")]
        ApciPropertyExtValueWriteCon = 0b0111001110,// 462
        [OriginalName("ApciPropertyExtValueWriteConRes")]
        ApciPropertyExtValueWriteConRes = 0b0111001111, // 463
        [OriginalName("ApciPropertyExtValueWriteUnCon")]
        ApciPropertyExtValueWriteUnCon = 0b0111010000, // 464
        [OriginalName("ApciPropertyExtValueInfoReport")]
        ApciPropertyExtValueInfoReport = 0b0111010001,// 465
        [OriginalName("ApciPropertyExtDescriptionRead")]
        ApciPropertyExtDescriptionRead = 0b0111010010,// 466
        [OriginalName("ApciPropertyExtDescriptionResponse")]
        ApciPropertyExtDescriptionResponse = 0b0111010011,// 467

        [OriginalName("ApciFunctionPropertyExtCommand")]
        ApciFunctionPropertyExtCommand = 0b0111010100,// 468 
        [OriginalName("ApciFunctionPropertyExtStateRead")]
        ApciFunctionPropertyExtStateRead = 0b0111010101, //469
        [OriginalName("ApciFunctionPropertyExtStateResponse")]
        ApciFunctionPropertyExtStateResponse = 0b0111010110, //470


        /* Router Services */
        [OriginalName("ApciRoutingTableOpen")]
        ApciRoutingTableOpen = 0b1111000000,// 960
        [OriginalName("ApciRoutingTableRead")]
        ApciRoutingTableRead = 0b1111000001, // 961
        [OriginalName("ApciRoutingTableResponse")]
        ApciRoutingTableResponse = 0b1111000010, // 962
        [OriginalName("ApciRoutingTableWrite")]
        ApciRoutingTableWrite = 0b1111000011, // 963

        /// <summary>
        /// Router memory codes 968 to 970 come after the routing table codes 960 to 963, leaving
        /// 964 to 967 without a member.
        /// </summary>
        [OriginalName("ApciRouterMemoryRead")]
        ApciRouterMemoryRead = 0b1111001000,// 968
        [OriginalName("ApciRouterMemoryResponse")]
        ApciRouterMemoryResponse = 0b1111001001,// 969
        [OriginalName("ApciRouterMemoryWrite")]
        ApciRouterMemoryWrite = 0b1111001010,// 970

        /// <summary>
        /// Routing status takes 973 to 975, just after router memory write at 970.
        /// </summary>
        [OriginalName("ApciRoutingStatusRead")]
        ApciRoutingStatusRead = 0b1111001101,// 973
        [OriginalName("ApciRoutingStatusResponse")]
        ApciRoutingStatusResponse = 0b1111001110,// 974
        [OriginalName("ApciRoutingStatusWrite")]
        ApciRoutingStatusWrite = 0b1111001111,// 975

        /// <summary>
        /// 0b1111011111 is 991, the last value before the domain address block that starts at 992.
        /// </summary>
        [OriginalName("ApciServiceInfo")]
        ApciServiceInfo = 0b1111011111, // 991

        /// <summary>
        /// Group property value codes take 1000 to 1003, between the link codes ending at 999 and
        /// the serial-number codes starting at 1004.
        /// </summary>
        [OriginalName("ApciGroupPropValueRead")]
        ApciGroupPropValueRead = 0b1111101000, // 1000
        [OriginalName("ApciGroupPropValueResponse")]
        ApciGroupPropValueResponse = 0b1111101001, // 1001
        [OriginalName("ApciGroupPropValueWrite")]
        ApciGroupPropValueWrite = 0b1111101010, // 1002
        [OriginalName("ApciGroupPropValueInfoReport")]
        ApciGroupPropValueInfoReport = 0b1111101011, // 1003

        /// <summary>
        /// Only the ends of this span are named: 714 to 759 covers 46 codes, and a cast of any
        /// value from 715 to 758 yields an unnamed AcpiTypes value.
        /// </summary>
        [OriginalName("ApciUserMsgBegin")]
        ApciUserMsgBegin = 0b1011001010, // 714
        [OriginalName("ApciUserMsgEnd")]
        ApciUserMsgEnd = 0b1011110111, // 759


        /// <summary>
        /// Likewise 760 to 766 covers seven codes with only the first and last named; 760 is one
        /// above ApciUserMsgEnd.
        /// </summary>
        [OriginalName("ApciManufUserMsgBegin")]
        ApciManufUserMsgBegin = 0b1011111000, // 760
        [OriginalName("ApciManufUserMsgEnd")]
        ApciManufUserMsgEnd = 0b1011111110, // 766
        /// <summary>
        /// 0b1111110001 is 1009.
        /// </summary>
        [OriginalName("ApciSec")]
        ApciSec = 0b1111110001, //1009
        /// <summary>
        /// 0xFFFF is 65535, far above the ten-bit maximum of 1023, so no ten-bit value can equal
        /// it.
        /// </summary>
        [OriginalName("ApciInvalid")]
        ApciInvalid = 0xFFFF,
    }

    /// <summary>
    /// Members run from 0 to 3 without gaps, and ScanDefault is the zero value, so a field never
    /// set reads as ScanDefault.
    /// </summary>
    public enum ScanTypes
    {
        [OriginalName("SCAN_DEFAULT")]
        ScanDefault = 0,
        [OriginalName("SCAN_BY_PROGRAMMODE")]
        ScanByProgrammode = 1,
        [OriginalName("SCAN_BY_EXFACTORYSTATE")]
        ScanByExfactorystate = 2,
        [OriginalName("SCAN_BY_FACTORYRESET")]
        ScanByFactoryreset = 3,
    }

    /// <summary>
    /// The numbering has gaps: 1, 4 to 6, 9 and 13 to 19 have no member, so such numbers cast to
    /// ResultCodes stay unnamed.
    /// </summary>
    public enum ResultCodes
    {
        [OriginalName("RESULTCODE_OK")]
        ResultcodeOk = 0, // called command successfully executed
        [OriginalName("RESULTCODE_UNIMPLEMENTED_FUNCTION")]
        ResultcodeUnimplementedFunction = 2, // sent command not implemented
        [OriginalName("RESULTCODE_INVALID_ENDPOINT")]
        ResultcodeInvalidEndpoint = 3, // sent command id is no existing endpoint
        [OriginalName("RESULTCODE_CLIENT_REQUEST_ERROR")]
        ResultcodeClientRequestError = 7, // received invalid proto buffer structure
        [OriginalName("RESULTCODE_CLIENT_RESPONSE_ERROR")]
        ResultcodeClientResponseError = 8, // received invalid response header
        [OriginalName("RESULTCODE_UNKNOWN_ERROR")]
        ResultcodeUnknownError = 10, // all unclassified errors - should not be seen
        [OriginalName("RESULTCODE_MALFORMED_REQUEST")]
        ResultcodeMalformedRequest = 11, // malformed request - invalid structure (missing fields)
        [OriginalName("RESULTCODE_BAD_PARAMETER")]
        ResultcodeBadParameter = 12, // the parameter sent inside a command is incorrect (e.g. too long)
        [OriginalName("RESULTCODE_TIMEOUT_ERROR")]
        ResultcodeTimeoutError = 20 // the command received no response
    }
}

using System;

namespace LanraVik
{
    // Enums corresponding to output of existing functions in ZalneriaWrapper.cs 

    public enum SortBy
    {
        Name,
        Type,
        UID
    }

    public enum HttpRequestType
    {
        Get,
        Post
    }

    // constants used in zalneria API file CtVioPdHandling.h
    public enum ZalneriaDatatypeKind
    {			//	corresponding integral type (32/16/8 bit = variable datatype size, value layout in NodeValue data buffer)
	
	     /// <summary>
	     /// Numeric values mirror the native constants and must not be reordered or renumbered.
	     /// </summary>
	     Int32Signed 	= 0, //		int32
	     Int32Unsigned	= 1, //		__u32
	     Int16Signed	= 2, //		int16
	     Int16Unsigned	= 3, //		__u16
	     Int8Signed		= 4, //		int8
	     Int8Unsigned	= 5, //		__u8
	     String			= 6,  //		__u8 * (zero terminated)
         Float          = 7,      //       float
    };

    public enum AnnouncementType
    {
        e_nodeChanged = 0,
        e_connectionChanged = 1
    };

    public enum AppMessageType
    {
        /// <summary>
        /// Codes start at 1000, so no member maps to 0, the default of an uninitialised field.
        /// </summary>
        eLogMessage = 1000,
        eLogIPs = 1001,
        eLogFile = 1002,
        eLogLevel = 1003,
        eLogInternal = 1004,
        eLogEnabled = 1005
    };

}

using WelvaLin.Serialize;
using System;

namespace WelvaLin.Json
{
    /// <summary>
    /// VarStruct物件(ComplexType) -> VarStruct類型。映射至Object類型(json)
    /// VarArray物件(ComplexType) -> VarArray類型，映射至Array類型(json)
    /// SINGLE Value -> 映射至資料類型
    /// </summary>
    internal enum JsonType
    {
        /// <summary>
        /// Members are numbered implicitly from 0, so any reordering changes the stored numeric
        /// values.
        /// </summary>
        Null = 0,
        Boolean,
        Number,
        String,
        Array,
        Object,
    }

    internal enum JsonNumberType
    {
        /// <summary>
        /// Separates integer from floating-point values for the Number kind.
        /// </summary>
        Integer = 0,
        Double,
    }
}

/// <summary>
/// Two delegate shapes pass SQL and log data types, sort and precision to a handler, which returns
/// results through ref parameters.
/// </summary>
internal delegate void TwoOutputCallback<T1, T2, T3, T4, T5, T6>(T1 dataTypesSQL, T2 dataTypesLog, T3 sort, T4 dataTypesPrecision, ref T5 returnDBField, ref T6 returnDBValue);
internal delegate void OneOutputCallback<T1, T2, T3, T4, T5, T6, T7>(T1 dataTypesSQL, T2 dataTypesLog, T3 sort, T4 dataTypesPrecision, T5 dataTypeChk, T6 argumentLen, ref T7 returnLimitLength);

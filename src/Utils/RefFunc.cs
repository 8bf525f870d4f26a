/*
 * Declares delegates taking seven or thirteen arguments whose last two are passed by ref, so the
 * callee can write back two values besides the return.
 */
namespace EvvoDex.Utils;

internal delegate TResult RefFunc<in T1, in T2, in T3, T4, T5, T6, T7, TResult>(
    T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, ref T6 arg6, ref T7 arg7);

internal delegate TResult RefFunc<in T1, in T2, in T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, TResult>(
    T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, T10 arg10, T11 arg11, ref T12 arg12,
    ref T13 arg13);

/*
 * Runs a power-data query for one named source through the driver object, and reports success only
 * when queryData returns zero.
 */
namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        private sealed partial class SourceQueryScope(AtolFptr10Service svc)
        {
            internal bool TryQueryFromSource(string sourceConst, ref SourceQueryRequest request)
            {
                int? src = svc.TryGetConstInt(sourceConst);
                // If the source constant name cannot be resolved to an integer, the method returns
                // false before any driver call.
                if (!src.HasValue) return false;
                try
                {
                    dynamic f = svc.Fptr;
                    // The nullable ids are read with Value, so the caller must set each one; a
                    // missing id throws, and the catch below turns that into false.
                    f.setParam(request.pDataType!.Value, request.dtPower!.Value);
                    f.setParam(request.pSource!.Value, src.Value);
                    return f.queryData() == 0;
                }
                catch { return false;
                }
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct SourceQueryRequest
        {
            public int? pDataType;
            public int? dtPower;
            public int? pSource;
        }
    }
}

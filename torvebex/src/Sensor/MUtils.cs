using System.Runtime.InteropServices;
using static torvebex.Sensor.MathModule;

namespace torvebex.Sensor;

public class MUtils
{
    public static IntPtr CreateDoublePointer(double? value = null)
    {
        var ptr = Marshal.AllocHGlobal(sizeof(double));
        if (value != null)
            Marshal.StructureToPtr((double)value, ptr, false);
        else
            Marshal.StructureToPtr(0.0, ptr, false);
        return ptr;
    }
    
    // For uint32
    public static IntPtr CreateUint32Pointer(uint? value = null)
    {
        var outputUint32 = Marshal.AllocHGlobal(sizeof(uint));
        // The cast keeps the bit pattern, so values above int.MaxValue are stored unchanged as
        // unsigned.
        Marshal.WriteInt32(outputUint32, (int)(value ?? 0));
        return outputUint32;
    }
    
    // For Uint8 vector
    public static IntPtr CreateUint8VectorPointer(byte[] vector)
    {
        // A null vector still gets a one-byte zeroed buffer so the native side never receives a
        // null pointer.
        var length = vector != null ? vector.Length : 1; // Handle null vector
        var ptr = Marshal.AllocHGlobal(length);
        if (vector != null)
            Marshal.Copy(vector, 0, ptr, vector.Length);
        else
        {
            for (var i = 0; i < length; i++)
                Marshal.WriteByte(ptr, i, 0); // Write default value
        }
        return ptr;
    }
    
    // For Uint32 vector
    public static IntPtr CreateUint32VectorPointer(uint[] vector)
    {
        // A null vector yields one zeroed uint32 so the pointer is always non-null.
        var length = vector != null ? vector.Length : 1; // Handle null vector
        var ptr = Marshal.AllocHGlobal(length * 4);
        if (vector != null)
        {
            for (var i = 0; i < length; i++)
                Marshal.WriteInt32(ptr, i * 4, (int)vector[i]); // Write vector values
        }
        else
        {
            for (var i = 0; i < length; i++)
                Marshal.WriteInt32(ptr, i * 4, 0); // Write default value
        }
        return ptr;
    }
    
    // For any filled byte array
    public static IntPtr CreateByteVectorPointer(int length)
    {
        // Copying a fresh array zero-fills the buffer, since AllocHGlobal leaves contents
        // undefined.
        var output = Marshal.AllocHGlobal(length);
        Marshal.Copy(new byte[length], 0, output, length);
        return output;
    }
    
    /// <summary>
    /// For ASCII strings
    /// </summary>
    public static IntPtr CreateStringPointer(string str)
    {
        // Null becomes an empty string, so the result is a one-byte terminator buffer instead of a
        // null pointer.
        return Marshal.StringToHGlobalAnsi(str ?? string.Empty);
    }

    // For double vector
    public static IntPtr CreateDoubleVectorPointer(double[] vector, int length)
    {
        // Every caller must free this buffer; a length that differs from a non-null vector throws
        // after allocating, so that buffer is never returned or freed here.
        var ptr = Marshal.AllocHGlobal(length * sizeof(double));
        if (vector != null)
        {
            if (length != vector.Length)
                throw new ArgumentException("Length does not match vector length");
            Marshal.Copy(vector, 0, ptr, length);
        }
        else
        {
            // Writing zero bits as Int64 gives 0.0 for each element.
            for (var i = 0; i < length; i++)
                Marshal.WriteInt64(ptr, i * sizeof(double), 0);
        }
        return ptr;
    }

    // For uint32 vector
    public static IntPtr CreateUint32VectorPointer(int length)
    {
        var ptr = Marshal.AllocHGlobal(length * 4);
        for (var i = 0; i < length; i++)
            Marshal.WriteInt32(ptr, i * 4, 0);
        return ptr;
    }
    
    /// <summary>
    /// A null matrix writes zeros; otherwise every row must have at least cols entries or indexing
    /// throws.
    /// </summary>
    public static IntPtr CreateDoubleMatrixPointer(double[][] matrix, int rows, int cols)
    {
        var ptr = Marshal.AllocHGlobal(rows * cols * 8);
        for (var i = 0; i < rows; i++)
        for (var j = 0; j < cols; j++)
        {
            var value = matrix != null ? matrix[i][j] : 0.0;
            Marshal.WriteInt64(ptr, (i * cols + j) * 8, BitConverter.DoubleToInt64Bits(value));
        }
        return ptr;
    }
    
    /// <summary>
    /// Row-major layout: element (i, j) sits at byte (i * cols + j) * 4, e.g. with cols = 3 element
    /// (1, 2) is at byte 20.
    /// </summary>
    public static IntPtr CreateUintMatrixPointer(uint[][] matrix, int rows, int cols)
    {
        var ptr = Marshal.AllocHGlobal(rows * cols * 4);  // Allocate memory for uint elements (4 bytes per element)
        for (var i = 0; i < rows; i++)
        {
            for (var j = 0; j < cols; j++)
            {
                var value = matrix != null ? matrix[i][j] : 0;
                Marshal.WriteInt32(ptr, (i * cols + j) * 4, (int)value);  // Write uint value as int32
            }
        }
        return ptr;
    }
    
    // Create double matrix list pointer
    public static IntPtr CreateDoubleMatrixListPointer(double[][][] matrix, int rows, int cols)
    {
        // The third dimension is the longest innermost array, so a null matrix throws here.
        var depth = matrix.SelectMany(row => row).Max(values => (int?)values.Length) ?? 0;
        var ptr = Marshal.AllocHGlobal(rows * cols * depth * 8);
        for (var i = 0; i < rows; i++)
        {
            for (var j = 0; j < cols; j++)
            {
                for (var k = 0; k < depth; k++)
                {
                    // Indexes missing from a jagged input are written as 0.0 instead of throwing,
                    // so short rows are zero-padded.
                    var value = i < matrix.Length && j < matrix[i].Length && k < matrix[i][j].Length ? matrix[i][j][k] : 0.0;
                    var bytes = BitConverter.GetBytes(value);
                    // Layout is [row][col][depth]; with cols = 2 and depth 3, element (1, 0, 2) is
                    // at byte (1*2*3 + 0*3 + 2) * 8 = 64.
                    Marshal.Copy(bytes, 0, ptr + (i * cols * depth + j * depth + k) * 8, 8);
                }
            }
        }
        return ptr;
    }
    
    public static void SetDoubleData(ref IntPtr ptr, double value)
    {
        // Convert double to bytes
        var longValue = BitConverter.DoubleToInt64Bits(value);

        // Write the bytes to the allocated memory in little-endian format
        Marshal.WriteInt64(ptr, longValue);
    }
    
    /// <summary>
    /// Column count comes from the first row, so the matrix must be non-empty and rectangular, and
    /// ptr must hold rows * columns doubles.
    /// </summary>
    public static void SetMatrixData(ref IntPtr ptr, double[][] matrix)
    {
        var rows = matrix.Length;
        var columns = matrix[0].Length;

        for (var i = 0; i < rows; i++)
        {
            for (var j = 0; j < columns; j++)
            {
                var value = matrix[i][j];
                var offset = (i * columns + j) * sizeof(double);
                Marshal.WriteInt64(ptr, offset, BitConverter.DoubleToInt64Bits(value));
            }
        }
    }

    /// <summary>
    /// ptr must hold at least vector.Length doubles; nothing checks the size.
    /// </summary>
    public static void SetVectorData(ref IntPtr ptr, double[] vector)
    {
        for (var i = 0; i < vector.Length; i++)
        {
            var longValue = BitConverter.DoubleToInt64Bits(vector[i]);
            Marshal.WriteInt64(ptr, i * sizeof(double), longValue);
        }
    }

    /// <summary>
    /// Frees the old buffer first, so ptr must have come from AllocHGlobal or StringToHGlobalAnsi;
    /// the ref update keeps callers from holding the freed address.
    /// </summary>
    public static void SetStringData(ref IntPtr ptr, string str)
    {
        // Free the old pointer
        Marshal.FreeHGlobal(ptr);

        // Allocate the new string
        ptr = Marshal.StringToHGlobalAnsi(str ?? string.Empty);
    }

    /// <summary>
    /// The handle is not returned, so the array stays pinned and is never unpinned through this
    /// method; the pointer is valid only while pinned.
    /// </summary>
    public static IntPtr CreateCompoundVectorPointer(Compound[] compounds)
    {
        GCHandle pinnedArray = GCHandle.Alloc(compounds, GCHandleType.Pinned);
        // Return pointer to the pinned memory
        return pinnedArray.AddrOfPinnedObject();
    }
    
    public static IntPtr CreateCompoundLimitVectorPointer(Compound_limit[] compoundLimits)
    {
        GCHandle pinnedArray = GCHandle.Alloc(compoundLimits, GCHandleType.Pinned);
        // Return pointer to the pinned memory
        return pinnedArray.AddrOfPinnedObject();
    }

    public static IntPtr CreateGprCompoundVectorPointer(Gpr_compound[] compounds)
    {
        GCHandle pinnedArray = GCHandle.Alloc(compounds, GCHandleType.Pinned);
        // Return pointer to the pinned memory
        return pinnedArray.AddrOfPinnedObject();
    }
    
    /// <summary>
    /// A struct argument is boxed before pinning, so the pointer refers to the boxed copy, not the
    /// caller's value.
    /// </summary>
    public static IntPtr CreateGprPreprocessPointer(Gpr_preprocess preprocess)
    {
        GCHandle pinnedArray = GCHandle.Alloc(preprocess, GCHandleType.Pinned);
        // Return pointer to the pinned memory
        return pinnedArray.AddrOfPinnedObject();
    }
    
    public static IntPtr CreateGprCalibrationPointer(Gpr_calibration model)
    {
        GCHandle pinnedArray = GCHandle.Alloc(model, GCHandleType.Pinned);
        // Return pointer to the pinned memory
        return pinnedArray.AddrOfPinnedObject();
    }
    
    public static IntPtr CreateGprModelVectorPointer(Gpr_model[] models)
    {
        GCHandle pinnedArray = GCHandle.Alloc(models, GCHandleType.Pinned);
        // Return pointer to the pinned memory
        return pinnedArray.AddrOfPinnedObject();
    }
    
    public static IntPtr CreateGprUserInputVectorPointer(Gpr_user_input[] userInput)
    {
        GCHandle pinnedArray = GCHandle.Alloc(userInput, GCHandleType.Pinned);
        // Return pointer to the pinned memory
        return pinnedArray.AddrOfPinnedObject();
    }

    // Convert IntPtr back to double
    public static double ReadDouble(IntPtr ptr)
    {
        return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(ptr));
    }
    
    // Function to read uint32 data from the pointer
    public static uint ReadUInt32(IntPtr ptr)
    {
        // A null pointer reads as 0, which is indistinguishable from a stored zero.
        if (ptr == IntPtr.Zero)
        {
            return 0; // Default to 0 if null
        }

        // Marshal.ReadInt32 returns a signed int, so we cast it to uint
        return (uint)Marshal.ReadInt32(ptr);
    }

    // Convert IntPtr back to byte
    public static byte ReadByte(IntPtr ptr)
    {
        return Marshal.ReadByte(ptr);
    }

    public static double[] ReadDoubleVector(IntPtr ptr, int length)
    {
        var result = new double[length];
        for (var i = 0; i < length; i++)
        {
            // Calculate the address of the current double (each double is 8 bytes)
            var currentAddress = new IntPtr(ptr.ToInt64() + (i * sizeof(double)));
            result[i] = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(currentAddress));
        }
        return result;
    }
    
    // Method to read the uint32 vector from an IntPtr
    public static uint[] ReadUint32Vector(IntPtr ptr, int length)
    {
        uint[] result = new uint[length];

        for (int i = 0; i < length; i++)
        {
            // uint32 is 4 bytes
            IntPtr currentAddress = new IntPtr(ptr.ToInt64() + (i * 4));
            result[i] = (uint)Marshal.PtrToStructure(currentAddress, typeof(uint));
        }

        return result;
    }
    
    public static byte[] ReadByteVector(IntPtr ptr, int length)
    {
        var result = new byte[length];
        Marshal.Copy(ptr, result, 0, length);
        return result;
    }

    /// <summary>
    /// Zeroing through ref makes a second call on the same variable a no-op instead of a double
    /// free.
    /// </summary>
    public static void Free(ref IntPtr ptr)
    {
        if (ptr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(ptr);
            ptr = IntPtr.Zero;
        }
    }
    
    /// <summary>
    /// A positive length reads exactly that many bytes even past a terminator; zero reads up to the
    /// first null byte.
    /// </summary>
    public static string ReadString(IntPtr ptr, int length = 0)
    {
        if (ptr == IntPtr.Zero) return string.Empty;
        // length == 0 is acceptable, it will be read until the first null character
        return length > 0 ? Marshal.PtrToStringAnsi(ptr, length) : Marshal.PtrToStringAnsi(ptr);
    }

    /// <summary>
    /// Reads rows of cols doubles in row-major order, matching CreateDoubleMatrixPointer's layout.
    /// </summary>
    public static double[][] ReadDoubleMatrix(IntPtr ptr, int rows, int cols)
    {
        var result = new double[rows][];
        for (var row = 0; row < rows; row++)
        {
            result[row] = new double[cols];
            for (var col = 0; col < cols; col++)
            {
                var currentAddress = new IntPtr(ptr.ToInt64() + ((row * cols) + col) * sizeof(double));
                result[row][col] = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(currentAddress));
            }
        }
        return result;
    }
}

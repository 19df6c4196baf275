// Stand-in for Il2CppInterop's base of every wrapped IL2CPP object: a stable, unique Pointer and the
// Cast/TryCast conversions between wrapper types.
namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    private static long _next = 0x10000;

    internal static IntPtr NextPointer() => new IntPtr(System.Threading.Interlocked.Add(ref _next, 16));

    public Il2CppObjectBase()
    {
        Pointer = NextPointer();
    }

    /// <summary>The native object's identity; stays readable after the object is destroyed.</summary>
    public IntPtr Pointer { get; internal set; }

    /// <summary>The object as T; an interface the interop projects as a class built from a pointer is a view of this object.</summary>
    public T TryCast<T>() where T : class =>
        this as T ?? (typeof(T).GetConstructor(new[] { typeof(IntPtr) }) != null ? (T)Activator.CreateInstance(typeof(T), Pointer) : null);

    public T Cast<T>() where T : class =>
        TryCast<T>() ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");

    /// <summary>The IL2CPP type of the object (Il2CppSystem.Object.GetType renamed by the interop layer).</summary>
    public Il2CppSystem.Type GetIl2CppType() => Il2CppSystem.Type.From(GetType());
}

// Stand-in for the outside licensing library: only the type that BlenderOptions.Licence names.
// It holds no key and lets nothing through.
namespace Obrenix.Licensing;

/// <summary>The licence gate type, empty: nothing in this project calls a member of it.</summary>
public sealed class LicenseGate;

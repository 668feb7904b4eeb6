// Namespaces the sources import with `using` that no type fills.

namespace System.VirtualFileStorage
{
}

namespace ZALRELIN.Crypto
{
}

namespace ZALRELIN.Device.UPT
{
}

namespace ZALRELIN.Device.IOS.VirtualFS
{
}

namespace ZALRELIN.Device.IOS.Helper
{
}

// TEMPORARY: namespace holders until the real pieces land in them. Delete each line once its
// namespace holds a real type.
namespace Sfs.Runtime.DepObjects { internal static class NsHolder { } }
namespace Sfs.Runtime.Modify { internal static class NsHolder { } }
namespace Sfs.Runtime.Structure.Forms.Designing { internal static class NsHolder { } }
namespace Sfs.Runtime.Structure.Forms.ActiveMasters { internal static class NsHolder { } }
namespace Sfs.Runtime.Structure.Forms.Collections { internal static class NsHolder { } }
namespace Sfs.Runtime.Storage { internal static class NsHolder { } }
namespace Sfs.Core.Colors { internal static class NsHolder { } }
namespace Sfs.StorageServices.Core { internal static class NsHolder { } }
namespace Sfs.StorageServices { internal static class NsHolder { } }
namespace Sfs.Runtime { internal static class NsHolder { } }
namespace Sfs.Runtime.Calculation { internal static class NsHolder { } }

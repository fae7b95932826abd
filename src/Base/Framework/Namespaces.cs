// Namespaces of the framework that first-commit files import (using lines, an alias) without naming a type from them.
namespace Base.Assets { }
namespace Base.Common { }
namespace Base.Core { }
namespace Base.Debugger { }
namespace Base.Events.DataTypes { }
namespace Base.FSM { }
namespace Base.Flow.Events { }
namespace Base.General { }
namespace Base.Input { }
namespace Base.Managers { }
namespace Base.Misc { }
namespace Base.SaveLoad { }
namespace Base.Serialization { }
namespace Base.UI { }
namespace Base.Utility { }
namespace Base.Utils.UI { }

// Stand-in for the host tool's objects: the navigator tree (root, station, IED), the kernel that
// hands out tools by name, and the user management tool. The IED's navigator object holds the
// recorder stand-in that a communication session reaches.
using System.Collections.Generic;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.PCMInterfaces;

namespace Stubs
{
	public class Kernel : IPCMKernel
	{
		private readonly Dictionary<string, IPCMTool> tools = new Dictionary<string, IPCMTool>();

		public void Register(string name, IPCMTool tool)
		{
			tools[name] = tool;
		}

		public IPCMTool GetToolDescriptorInstance(string name)
		{
			IPCMTool tool;
			return tools.TryGetValue(name, out tool) ? tool : null;
		}
	}

	public class Tool : IPCMTool
	{
		public Tool(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public class UserManagement : Tool, IPCMUserManagement
	{
		private readonly string userName;

		public UserManagement(string userName) : base("UMS")
		{
			this.userName = userName;
		}

		public string GetUserName()
		{
			return userName;
		}
	}

	public class NavigatorObject : IPCMNavigatorStructureObject, IPCMDataStructureObject
	{
		private readonly NavigatorObject parent;

		public NavigatorObject(string caption, DataStructureObjectType type, NavigatorObject parent, Kernel kernel, Recorder recorder)
		{
			Caption = caption;
			DataStructureObjectType = type;
			this.parent = parent;
			Kernel = kernel;
			Recorder = recorder;
		}

		public string Caption { get; }
		public DataStructureObjectType DataStructureObjectType { get; }
		public IPCMKernel Kernel { get; }
		public Recorder Recorder { get; }
		public IPCMDataStructureObject Dso { get { return this; } }

		public IPCMNavigatorStructureObject GetParent()
		{
			return parent;
		}
	}
}

/*
 * Holds plain data for object picker selections and modes, plus SafeHandle types that copy managed
 * values into unmanaged HGlobal memory and free that memory when the handle is released.
 * SafeStructArrayHandle lays structs out back to back in one block, while SafeStringArrayHandle
 * stores an array of pointers, each to its own UTF-16 string copy. Both set the handle and element
 * count inside a finally block after PrepareConstrainedRegions, so the allocation and its
 * ownership are recorded together.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
	class PickedObject
	{
		public PickedObject(string name, string objectClass, string sid)
		{
			Name = name;
			ObjectClass = objectClass;
			Sid = sid;
		}

		public string Name { get; }
		public string ObjectClass { get; }
		public string Sid { get; }
	}

	class ObjectPickerMode
	{
		public ObjectPickerMode(ObjectPickerItems items, ObjectPickerScopes scopes)
		{
			Items = items;
			Scopes = scopes;
		}

		public ObjectPickerItems Items { get; }
		public ObjectPickerScopes Scopes { get; }
	}

	abstract class SafeStructArrayHandle<TStruct> : SafeHandle
	{
		/// <summary>
		/// Starts with a zero handle that the instance owns; zero is also what IsInvalid treats as
		/// unallocated.
		/// </summary>
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		protected SafeStructArrayHandle()
			: base(IntPtr.Zero, true)
		{
		}

		public override bool IsInvalid
		{
			get { return handle == IntPtr.Zero; }
		}

		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		protected void Allocate(ICollection<TStruct> items)
		{
			// Null or empty input leaves the handle zero, so the instance stays invalid and
			// SafeHandle never calls ReleaseHandle for it.
			if (items == null || items.Count == 0)
			{
				return;
			}

			IntPtr buffer;
			// Example: three IntPtr items in a 64-bit process take 3 × 8 = 24 bytes, written at
			// offsets 0, 8 and 16.
			int size = Marshal.SizeOf<TStruct>();
			RuntimeHelpers.PrepareConstrainedRegions();
			try { }
			finally
			{
				// Allocate global unmanaged memory for the structs
				buffer = Marshal.AllocHGlobal(size * items.Count);
				SetHandle(buffer);
				_length = items.Count;
			}
			foreach (TStruct item in items)
			{
				Marshal.StructureToPtr(item, buffer, false);
				buffer += size;
			}
		}

		/// <summary>
		/// Element count that ReleaseHandle uses to know how many structs to destroy before freeing
		/// the block.
		/// </summary>
		int _length = 0;
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		protected override bool ReleaseHandle()
		{
			try
			{
				// Free all the memory we've allocated.
				// Destroy the structures so we don't leak.
				IntPtr buffer = handle;
				int size = Marshal.SizeOf<TStruct>();
				for (int count = 0; count < _length; count++)
				{
					// DestroyStructure frees memory that StructureToPtr allocated for reference
					// fields inside each struct; the block itself is freed afterwards in finally.
					Marshal.DestroyStructure<TStruct>(buffer);
					buffer += size;
				}
			}
			finally
			{
				Marshal.FreeHGlobal(handle);
			}
			return true;
		}
	}

	class SafeHandleArrayHandle : SafeStructArrayHandle<IntPtr>
	{
		public SafeHandleArrayHandle()
		{
		}

		/// <summary>
		/// Packs a collection of native handles into one contiguous unmanaged array.
		/// </summary>
		public static SafeHandleArrayHandle AllocateHandle(ICollection<IntPtr> handles)
		{
			var handle = new SafeHandleArrayHandle();
			handle.Allocate(handles);
			return handle;
		}
	}

	class SafeStringArrayHandle : SafeHandle
	{
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		private SafeStringArrayHandle()
			: base(IntPtr.Zero, true)
		{
		}

		public override bool IsInvalid
		{
			get { return handle == IntPtr.Zero; }
		}

		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		public static SafeStringArrayHandle AllocateHandle(string[] strings)
		{
			var result = new SafeStringArrayHandle();
			if (strings == null || strings.Length == 0)
			{
				return result;
			}

			IntPtr buffer;
			int ptrSize = Marshal.SizeOf<IntPtr>();
			RuntimeHelpers.PrepareConstrainedRegions();
			try { }
			finally
			{
				// Copy the strings to unmanaged memory
				buffer = Marshal.AllocHGlobal(ptrSize * strings.Length);
				result.SetHandle(buffer);
				result._length = strings.Length;
				// Each string gets its own allocation, and its pointer goes in the next array
				// slot; ReleaseHandle walks the same slots to free them.
				foreach (string str in strings)
				{
					IntPtr unicodeStr = Marshal.StringToHGlobalUni(str);
					Marshal.WriteIntPtr(buffer, unicodeStr);
					buffer += ptrSize;
				}
			}
			return result;
		}

		int _length = 0;
		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
		protected override bool ReleaseHandle()
		{
			try
			{
				// Free all the memory we've allocated.
				IntPtr buffer = handle;
				int ptrSize = Marshal.SizeOf<IntPtr>();
				for (int count = 0; count < _length; count++)
				{
					IntPtr unicodeStr = Marshal.ReadIntPtr(buffer);
					Marshal.FreeHGlobal(unicodeStr);
					buffer += ptrSize;
				}
			}
			finally
			{
				Marshal.FreeHGlobal(handle);
			}
			return true;
		}
	}
}

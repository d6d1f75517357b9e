/*
 * Holds one CoreFoundation reference and releases it with CFRelease through Release, Dispose, the
 * finalizer, or by assigning Ptr, which releases the old pointer before storing the new one. A
 * zero pointer is never released.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeMac.Native
{
	public class DisposablePointer : IDisposable
	{
		private IntPtr _ptr;
		private bool _disposed;

		[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
		public static extern void CFRelease(IntPtr cf);

		public IntPtr Ptr
		{
			get => this._ptr;
			set
			{
				this.Release();
				this._ptr = value;
			}
		}

		public DisposablePointer() => this._ptr = IntPtr.Zero;

		public DisposablePointer(IntPtr ptr) => this._ptr = ptr;

		public void Release()
		{
			if (this._ptr == IntPtr.Zero)
			{
				return;
			}

			CFRelease(this._ptr);
			// Zeroing after release makes later Release, Dispose or finalizer calls do nothing.
			this._ptr = IntPtr.Zero;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (this._disposed)
			{
				return;
			}
			this.Release();
			this._disposed = true;
		}

		~DisposablePointer() => this.Dispose(false);

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}

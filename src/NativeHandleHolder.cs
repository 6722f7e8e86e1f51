/*
 * Owns a pointer to a native block; Dispose passes it to Module1.a and then to Module1.c, and the
 * static Shutdown calls Module1.p apart from any instance.
 */
using System;

    public unsafe class NativeHandleHolder : IDisposable
    {
        public enum HandleKind
        {
            Default = 0,
            Primary = 1,
            Secondary = 2,
            Tertiary = 3
        }

        protected unsafe NativeHandleBlock* nativeHandle;
        public static void Shutdown()
        {
            Module1.p();
        }

        private unsafe void ReleaseHandle()
        {
            NativeHandleBlock* handle = this.nativeHandle;
            // A null pointer makes disposal do nothing.
            if (handle != null)
            {
                Module1.a(handle);
                Module1.c((void*)handle);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ReleaseHandle();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

using System;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace Qualanix.Common.Helpers
{
    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface([In] ref Guid iid);
    }

    /// <summary>
    /// Moves Direct3D 11 objects between their native form and the WinRT form that capture and
    /// media use.
    /// </summary>
    public static class Direct3D11Helper
    {
        [DllImport("d3d11.dll", ExactSpelling = true)]
        private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

        [DllImport("d3d11.dll", ExactSpelling = true)]
        private static extern int CreateDirect3D11SurfaceFromDXGISurface(IntPtr dxgiSurface, out IntPtr graphicsSurface);

        /// <summary>
        /// A hardware device with BGRA support, which capture needs. It is multithread protected,
        /// since the encoder copies frames on it while the transcoder encodes them.
        /// </summary>
        public static IDirect3DDevice CreateDevice()
        {
            using (ID3D11Device d3dDevice = D3D11.D3D11CreateDevice(DriverType.Hardware, DeviceCreationFlags.BgraSupport))
            using (ID3D11Multithread multithread = d3dDevice.QueryInterface<ID3D11Multithread>())
            using (IDXGIDevice dxgiDevice = d3dDevice.QueryInterface<IDXGIDevice>())
            {
                multithread.SetMultithreadProtected(true);
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out IntPtr inspectable));
                try
                {
                    return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
                }
                finally
                {
                    Marshal.Release(inspectable);
                }
            }
        }

        internal static ID3D11Device GetDevice(IDirect3DDevice device)
        {
            return new ID3D11Device(GetInterface(device, typeof(ID3D11Device).GUID));
        }

        internal static ID3D11Texture2D GetTexture(IDirect3DSurface surface)
        {
            return new ID3D11Texture2D(GetInterface(surface, typeof(ID3D11Texture2D).GUID));
        }

        internal static IDirect3DSurface CreateSurface(ID3D11Texture2D texture)
        {
            using (IDXGISurface dxgiSurface = texture.QueryInterface<IDXGISurface>())
            {
                Marshal.ThrowExceptionForHR(CreateDirect3D11SurfaceFromDXGISurface(dxgiSurface.NativePointer, out IntPtr inspectable));
                try
                {
                    return MarshalInterface<IDirect3DSurface>.FromAbi(inspectable);
                }
                finally
                {
                    Marshal.Release(inspectable);
                }
            }
        }

        private static IntPtr GetInterface(object winrtObject, Guid iid)
        {
            return winrtObject.As<IDirect3DDxgiInterfaceAccess>().GetInterface(ref iid);
        }
    }
}

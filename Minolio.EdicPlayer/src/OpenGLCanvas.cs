using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;
using System.ComponentModel;

namespace Minolio.EdicPlayer {
	public class OpenGLCanvas : Control {
		/// <summary>
		/// Values go straight to glBegin, so they must stay equal to the OpenGL primitive mode
		/// constants (lines 1, line loop 2, line strip 3, quads 7, polygon 9).
		/// </summary>
		public enum Tool : uint {
			Lines = 1,
			LineLoop,
			LineStrip,
			Quads = 7,
			Polygon = 9
		}

		bool disposed = false;
		IntPtr hDC = IntPtr.Zero;
		IntPtr hRC = IntPtr.Zero;

		[StructLayout(LayoutKind.Sequential)]
		struct PIXELFORMATDESCRIPTOR {
			public void Initialize() {
				nSize = (UInt16)Marshal.SizeOf(this);
				nVersion = 1;
				// Window drawing, OpenGL support and double buffering; DeinitDrawing relies on the
				// double buffer when it calls SwapBuffers.
				dwFlags = 0x00000004 | 0x00000001 | 0x00000020;
				iPixelType = 0;
				cColorBits = 24;
				cRedBits = 24;
				cRedShift = 0;
				cGreenBits = 24;
				cGreenShift = 0;
				cBlueBits = 24;
				cBlueShift = 0;
				cAlphaBits = 0;
				cAlphaShift = 0;
				cAccumBits =
				cAccumRedBits =
				cAccumGreenBits =
				cAccumBlueBits =
				cAccumAlphaBits = 0;
				cDepthBits = 32;
				cStencilBits = 0;
				cAuxBuffers = 0;
				iLayerType = 0;
				bReserved = 0;
				dwLayerMask =
				dwVisibleMask =
				dwDamageMask = 0;
			}

			public UInt16 nSize;
			public UInt16 nVersion;
			public UInt32 dwFlags;
			public byte iPixelType;
			public byte cColorBits;
			public byte cRedBits;
			public byte cRedShift;
			public byte cGreenBits;
			public byte cGreenShift;
			public byte cBlueBits;
			public byte cBlueShift;
			public byte cAlphaBits;
			public byte cAlphaShift;
			public byte cAccumBits;
			public byte cAccumRedBits;
			public byte cAccumGreenBits;
			public byte cAccumBlueBits;
			public byte cAccumAlphaBits;
			public byte cDepthBits;
			public byte cStencilBits;
			public byte cAuxBuffers;
			public byte iLayerType;
			public byte bReserved;
			public UInt32 dwLayerMask;
			public UInt32 dwVisibleMask;
			public UInt32 dwDamageMask;
		}

		/// <summary>
		/// Creates the window handle, device context and rendering context up front, and leaves no
		/// context current when it returns.
		/// </summary>
		public OpenGLCanvas() {
			// No keyboard or mouse messages, please...
			this.SetStyle(ControlStyles.Selectable, false);
			this.TabStop = false;

			// Default size
			this.Size = new Size(100, 208);

			// Essential for OpenGL rendering
			this.SetStyle(ControlStyles.ResizeRedraw, true);

			try {
				// Describes expected context pixel format
				PIXELFORMATDESCRIPTOR pfd = new PIXELFORMATDESCRIPTOR();
				pfd.Initialize();

				// Reading Handle forces the native window to exist; the DC is held for the
				// control's whole lifetime and released in Dispose.
				hDC = GetDC(this.Handle);
				if(hDC == IntPtr.Zero)
					throw new Win32Exception(Marshal.GetLastWin32Error());

				// Pixel format requested using the above PIXELFORMATDESCRIPTOR
				int pixelFormat = ChoosePixelFormat(hDC, ref pfd);
				if(pixelFormat == 0)
					throw new Win32Exception(Marshal.GetLastWin32Error());

				// Can be performed only once
				if(SetPixelFormat(hDC, pixelFormat, ref pfd) == 0)
					throw new Win32Exception(Marshal.GetLastWin32Error());

				// This is our rendering context
				hRC = wglCreateContext(hDC);
				if(hRC == IntPtr.Zero)
					throw new Win32Exception(Marshal.GetLastWin32Error());

				// Well, it's our current context right after it was created :)
				if(wglMakeCurrent(hDC, hRC) == 0)
					throw new Win32Exception(Marshal.GetLastWin32Error());

				// Tell that we don't need it
				wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
			} catch(Exception) {
				// Need to do manual cleanup since constructor fails
				if(hRC != IntPtr.Zero)
					wglDeleteContext(hRC);

				if(hDC != IntPtr.Zero)
					ReleaseDC(this.Handle, hDC);

				// Both handles are freed before rethrowing, because Dispose never runs for an
				// object whose constructor threw.
				throw;
			}
		}

		protected override void Dispose(bool disposing) {
			if(disposed) return;
			try {
				// Release all resources
				wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);

				if(hRC != IntPtr.Zero)
					wglDeleteContext(hRC);

				// The DC came from this control's own window, so it is released against it.
				if(hDC != IntPtr.Zero)
					ReleaseDC(this.Handle, hDC);

				disposed = true;
				hDC = hRC = IntPtr.Zero;
			} finally {
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Every GL call needs this control's context current on the calling thread, so it is made
		/// current here and released at the end.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e) {
			base.OnSizeChanged(e);

			// Required even for viewport change
			wglMakeCurrent(hDC, hRC);

			// Set up the scene just for convenience
			glViewport(0, 0, this.Width, this.Height);

			glMatrixMode(0x1701); // GL_PROJECTION
			glLoadIdentity();

			// Always the longer side over the shorter one, so the ratio is never below 1; the
			// default 100x208 gives 2.08.
			float viewAspect = this.Width <= this.Height ? (float)this.Height / this.Width : this.Width / (float)this.Height;
			gluPerspective(45.0, viewAspect, 0.01, 10000.0);

			// Release context as soon as possible
			wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
		}

		protected override void OnPaintBackground(PaintEventArgs pevent) {
			// Prevent GDI+ meddling our drawing
		}

		/// <summary>
		/// In order to use any of these methods you need to call OpenGLCanvas.InitDrawing()
		/// </summary>
		/// <remarks>
		/// This prepares OpenGL for rendering so you can issue the following methods in
		/// order to draw:
		/// 1. InitTool(Tool);
		/// 2. SetPenColor(Color);
		/// 3. Draw(float, float);
		/// 4. DeinitTool();
		/// 5. DeinitDrawing();
		/// </remarks>

		public void InitDrawing(Color backColor) {
			// We need the context for WGL functions
			wglMakeCurrent(hDC, hRC);

			// Works like a fat clear rectangle
			glClearColor((float)backColor.R / 255, (float)backColor.G / 255, (float)backColor.B / 255, (float)backColor.A / 255);
			glClear(0x00004000 /* GL_COLOR_BUFFER_BIT */ | 0x00000100 /* GL_DEPTH_BUFFER_BIT */);

			glMatrixMode(0x1700); // GL_MODELVIEW
			glLoadIdentity();
		}

		// These four are paired - if you use one you need to use others too!
		public void InitTool(Tool tool) {
			// Must be followed by DeinitTool before DeinitDrawing; only vertex and color calls are
			// valid in between.
			glBegin((uint)tool);
		}

		public void SetPenColor(Color penColor) {
			glColor3ub(penColor.R, penColor.G, penColor.B);
		}

		/// <summary>
		/// x is expected in 0..1 and lands in -1..+1, so 0.25 becomes -0.5; y is passed through
		/// unchanged.
		/// </summary>
		public void Draw(float x, float y) {
			// In OpenGL horizontal coordinates ranges from [-1; +1]
			// Hence the conversion below
			glVertex2f(x * 2 - 1.0f, y);
		}

		public void DeinitTool() {
			glEnd();
		}

		public void DeinitDrawing() {
			// Defined in THIS control only, can't use glFlush() because it
			// would be used for all GL drawing, including other OpenGLCanvase-s
			SwapBuffers(hDC);

			// Releasing the context lets another canvas make its own context current on the same
			// thread.
			wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
		}

		[DllImport("opengl32.dll", SetLastError = true)]
		static extern IntPtr wglCreateContext(IntPtr hdc);

		[DllImport("opengl32.dll", SetLastError = true)]
		static extern int wglMakeCurrent(IntPtr hdc, IntPtr hglrc);

		[DllImport("opengl32.dll", SetLastError = true)]
		static extern int wglDeleteContext(IntPtr hglrc);

		[DllImport("opengl32.dll")]
		static extern void glBegin(uint mode);
		[DllImport("opengl32.dll")]
		static extern void glClear(uint mask);
		[DllImport("opengl32.dll")]
		static extern void glClearColor(float red, float green, float blue, float alpha);
		[DllImport("opengl32.dll")]
		static extern void glColor3f(float red, float green, float blue);
		[DllImport("opengl32.dll")]
		static extern void glColor3ub(byte red, byte green, byte blue);
		[DllImport("opengl32.dll")]
		static extern void glEnd();
		[DllImport("opengl32.dll")]
		static extern void glFlush();
		[DllImport("opengl32.dll")]
		static extern void glLoadIdentity();
		[DllImport("opengl32.dll")]
		static extern void glMatrixMode(uint mode);
		[DllImport("opengl32.dll")]
		static extern void glVertex2f(float x, float y);
		[DllImport("opengl32.dll")]
		static extern void glViewport(int x, int y, int width, int height);

		[DllImport("glu32.dll")]
		static extern void gluPerspective(double fovy, double aspect, double zNear, double zFar);

		[DllImport("gdi32.dll", SetLastError = true)]
		static extern int ChoosePixelFormat(IntPtr hdc, ref PIXELFORMATDESCRIPTOR ppfd);

		[DllImport("gdi32.dll", SetLastError = true)]
		static extern int SetPixelFormat(IntPtr hdc, int iPixelFormat, ref PIXELFORMATDESCRIPTOR ppfd);

		[DllImport("gdi32.dll", SetLastError = true)]
		static extern int SwapBuffers(IntPtr hdc);

		[DllImport("user32.dll")]
		static extern IntPtr GetDC(IntPtr hWnd);
		[DllImport("user32.dll")]
		static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
	}
}

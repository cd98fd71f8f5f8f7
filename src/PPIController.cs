/*
 * Turns batches of radar spokes into a square ARGB pixel buffer and keeps that buffer aligned with
 * the canvas as it is panned, rotated, zoomed and resized. ProcessSpokes works under one lock. It
 * maps each spoke's azimuth onto a 4096-step circle, fills or skips gaps, and hands each spoke to
 * the scan converter, which writes into the pinned image array and into a stack copy of the peak
 * buffer that is restored before the batch and saved after it. View changes go through
 * TransformImageBuffer, which wraps the int array as a Bitmap, redraws it through a GDI+ matrix,
 * reads the pixels back and calls the alpha handler hooks around the redraw. _Settings is shared
 * with the scan converter from construction on, and DrawSpoke sets its Azimuth before each Draw.
 * Most public members take _SyncRoot.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

using System.Reflection;

using Torrimex.Navsuite.Geo;
using Torrimex.Navsuite.UICanvas;
using Torrimex.Navsuite.PPI.RedrawPolicies;
using Torrimex.Navsuite.PPI.AlphaHandlers;
using Torrimex.Navsuite.SharedLocalModules;

using Torrimex.Toolkit.SettingsPanel;


namespace Torrimex.Navsuite.PPI
{
	/// <summary>
	/// Raised from DrawSpoke each time the drawn azimuth passes zero.
	/// </summary>
	public delegate void FullSweepEventHandler();
	public struct P2CLUT_SPOKE_HEADER_T 
	{
		public int m_x0;
		public int m_y0;
		public int m_r0;
		public int m_len;
		public int m_pos;
	}

	public struct P2CLUT_TCB_T 
	{
		public Int16 m_max_radius;
	}

	/// <summary>
	/// How ProcessSpokes fills a gap wider than MaxGapSize: Transparent draws nothing in it, Clear
	/// and Intensity1 draw fill spokes of intensity 0 or 1, and Duplicate has no case in the
	/// switch, so the arriving spoke itself is repeated.
	/// </summary>
	[Obfuscation (Feature="renaming")]
	public enum BigGapPolicy
	{
		Transparent,
		Clear,
		Intensity1,
		Duplicate
	}

    public class PPIController: Torrimex.Navsuite.SharedLocalModules.ISpokeProcessor, IDisposable
    {
        #region Private fields
        
        /// <summary>
        /// A 1x1 placeholder side; Resize does no bitmap work for sizes at or below it and stores
        /// it in place of a non-positive size.
        /// </summary>
        private const int InitialBitmapSize = 1;

        private int _ScanConvertRadius = Torrimex.Navsuite.PPI.LookUpTable.MetaData.m_max_radius;
		/// <summary>
		/// One more than the table radius, so indices 0 to the maximum radius fit; the peak buffer
		/// is created with twice this length.
		/// </summary>
		private int _PeakBufferLength = Torrimex.Navsuite.PPI.LookUpTable.MetaData.m_max_radius + 1;

        private FullSweepEventHandler _FullSweepEvent;
		private bool _Disposed = false;

        private IScanConverter _ScanConverter = null;
        private IAlphaHandler _AlphaHandler = null;
        private PeakBufferController _PeakBufferController = null;

        /// <summary>
        /// Row-major pixels of a square image ImageSize on a side; Resize, TransformImageBuffer and
        /// the Snapshot setter replace the array rather than change it in place.
        /// </summary>
        private int[] _ImageBuffer = null;
        private System.Drawing.Size _WindowPixels = new System.Drawing.Size();

        /// <summary>
        /// Added to every spoke azimuth, in 1/4096 of a turn.
        /// </summary>
        private int _ZeroAzimuth4096 = 0;

        private Canvas _Canvas = null;

        private bool _ShowUnscannedAreas = false;

        /// <summary>
        /// Last azimuth drawn, including fill spokes; -1 until the first spoke, so the first spoke
        /// gets no gap handling.
        /// </summary>
        private int _PrevAzimuth = -1;

        private object _SyncRoot = new object();

        private BigGapPolicy _BigGapPolicy = BigGapPolicy.Transparent;
        private ReverseGapPolicy _ReverseGapPolicy = ReverseGapPolicy.SkipForTrails;

        private InterpolationMode _InterpolationMode = InterpolationMode.NearestNeighbor;

        private IRedrawPolicy _RedrawPolicy = new RedrawNone();

        /// <summary>
        /// Azimuth of the last drawn spoke, passed to the redraw policy as the last spoke number.
        /// </summary>
        private int _LastNumber = -1;

        /// <summary>
        /// In 1/4096 of a turn; 50 steps is about 4.4 degrees.
        /// </summary>
        private int _MaxGapSize = 50;

        private bool _IsOverlay = false;

        /// <summary>
        /// The image side is this factor times the larger window dimension.
        /// </summary>
        private double _OverscanFactor = 1;

        private PPISettings _Settings = new PPISettings();

        private bool _BuffersCleared = false;

        private bool _IsHeadingFromSpoke = false;
        private int _Heading4096 = 0;

        /// <summary>
        /// Degrees, accumulated by Rotate and RotateAt and subtracted from each spoke's azimuth.
        /// </summary>
        private double _CanvasAzimuth = 0;

        private GlobePoint? _Position;

        /// <summary>
        /// When true, the vessel heading is not added to spoke azimuths.
        /// </summary>
        private bool _IsInHeadUpMode = false;

        #endregion // Private fields

        #region Events

        /// <summary>
        /// The accessors synchronize on the instance, a different lock from _SyncRoot, under which
        /// DrawSpoke raises the event.
        /// </summary>
        public event FullSweepEventHandler FullSweepEvent 
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { _FullSweepEvent += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { _FullSweepEvent -= value; }
		}
		#endregion // Events

		public bool Disposed
		{
			get { return _Disposed; }
		}

		#region Constructor

		/// <summary>
		/// Starts with a 1x1 buffer until SetSize and a resize give the real size; the decay and
		/// eraser defaults are set before the scan converter's Init so that it receives them. The
		/// attribute demands a strong-name identity from callers.
		/// </summary>
		[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.Demand, PublicKey="00240000048000009400000006020000002400005253413100040000010001006f1f6a263bacceba23aa9400dde9354fe7779bf2cb7b79813971bcd9a66fb23692aca9bc3786937dbf9fac296e6c407c4eb3b71dfd8703a10311512639ef1a18b557ec1d8e2984eda208e4c0d41b8d779552cb4795b0958edece2f0969a297ca6dcea5d1a3db09fb9ccb0d044bbda1654ccffdebf8ef5a0e0ddb57885f4394c0")]
        public PPIController(Canvas canvas, bool isOverlay)
        {
            _Canvas = canvas;

			_ImageBuffer = new int[InitialBitmapSize];
			
            _AlphaHandler = new LowRestorePaletteMode();
			_IsOverlay = isOverlay;
			
			_Settings.DecayCycle = 0;
			_Settings.DecayCounter = 1;
			_Settings.DecayLowerThreshold = 4;
			_Settings.DecayUpperThreshold = 10;
			_Settings.DecayStep = 1;
			_Settings.EraserWidth = 5;
			_PeakBufferController = new PeakBufferController(_PeakBufferLength * 2);

			// With the placeholder size Resize skips the bitmap work and only records the size.
			ImageSize = InitialBitmapSize;

			_ScanConverter = new ScanConverter1();
			_ScanConverter.Init(_Settings, _PeakBufferController);

			// The controller and its peak buffer are registered separately, and Dispose
			// unregisters both.
			SettingsManager.Instance.Register(this);
			SettingsManager.Instance.Register(_PeakBufferController);
        }

		#endregion // Constructor

		#region IpcSettings

		[Obfuscation (Feature="renaming")]
		public GlobePoint? Position
		{
			get { return _Position; }
			set { _Position = value; }
		}

		[Obfuscation(Feature = "renaming")]
		public bool IsInHeadUpMode
		{
			get { return _IsInHeadUpMode; }
			set { _IsInHeadUpMode = value; }
		}

		/// <summary>
		/// True while the latest spoke carried a non-negative heading.
		/// </summary>
		[Setting]
		[Obfuscation (Feature="renaming")]
		public bool HeadingFromSpoke
		{
			get { return _IsHeadingFromSpoke; }
		}

		/// <summary>
		/// Heading of the last spoke that carried one; spokes without a heading leave it unchanged.
		/// </summary>
		[Setting]
		[Obfuscation (Feature="renaming")]
		public Angle Heading
		{
			get { return Angle.Circle4096(_Heading4096); }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public BigGapPolicy BigGapPolicy
		{
			get { return _BigGapPolicy; }
			set { _BigGapPolicy = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public ReverseGapPolicy ReverseGapPolicy
		{
			get { return _ReverseGapPolicy; }
			set { _ReverseGapPolicy = value; }
		}

		/// <summary>
		/// Forward gaps wider than this many azimuth steps follow BigGapPolicy instead of repeating
		/// the arriving spoke.
		/// </summary>
		[Setting]
		[Obfuscation (Feature="renaming")]
		public int MaxGapSize
		{
			get { return _MaxGapSize; }
			set { _MaxGapSize = value; }
		}

        public int ScanConvertRadius
        {
            get { return _ScanConvertRadius; }
        }

		[Setting]
		[Obfuscation (Feature="renaming")]
		public int EraserWidth
		{
			get { return _Settings.EraserWidth; }
			set { _Settings.EraserWidth = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public RedrawPolicy RedrawPolicy
		{
			get { return _RedrawPolicy.Type; }
			// The old policy is disabled before it is replaced, so it stops acting.
			set 
			{
				_RedrawPolicy.Enabled = false;
				// Each kind starts with its own parameter (1000 for Timer, 1 for Packet, 32 for
				// Sector), which RedrawParam can change later; None and any other value fall back
				// to RedrawNone.
				switch(value)
				{
					case Torrimex.Navsuite.PPI.RedrawPolicy.Timer:
						_RedrawPolicy = new TimerBasedRedraw();
						_RedrawPolicy.Parameter = 1000;
						break;
					case Torrimex.Navsuite.PPI.RedrawPolicy.Packet:
						_RedrawPolicy = new PacketRedraw();
						_RedrawPolicy.Parameter = 1;
						break;
					case Torrimex.Navsuite.PPI.RedrawPolicy.Sector:
						_RedrawPolicy = new SectorRedraw();
						_RedrawPolicy.Parameter = 32;
						break;
					default:
						_RedrawPolicy = new RedrawNone();
						break;
				}
				// Set after the switch so that whichever policy was chosen gets the canvas.
				_RedrawPolicy.Canvas = _Canvas;
			}
		}

		/// <summary>
		/// When true, areas a transform leaves uncovered show a red hatch instead of transparency.
		/// </summary>
		[Setting]
		[Obfuscation (Feature="renaming")]
		public bool ShowUnscannedAreas
		{
			get { return _ShowUnscannedAreas; }
			set { _ShowUnscannedAreas = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public InterpolationMode InterpolationMode
		{
			get { return _InterpolationMode; }
			set { _InterpolationMode = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public int ZeroAzimuth4096
		{
			get { return _ZeroAzimuth4096; }
			set { _ZeroAzimuth4096 = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public double Zoom
		{
			get { return _Settings.Zoom; }
			set { _Settings.Zoom = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public int RedrawParam
		{
			// The policy parameter is a double and is truncated here.
			get { return (int)(_RedrawPolicy.Parameter); }
			set { _RedrawPolicy.Parameter = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public bool RedrawEnabled
		{
			get { return _RedrawPolicy.Enabled; }
			set { _RedrawPolicy.Enabled = value; }
		}

		public bool IsOverlay
		{
			get { return _IsOverlay; }
		}

		public PeakBufferController PeakBufferController
		{
			get { return _PeakBufferController; }
		}

		#endregion // IpcSettings

		#region Other stuff

		/// <summary>
		/// The getter returns only the part of the image the window shows. TopLeft at or below zero
		/// on both axes means the image covers the window; for an 800x600 window and a 1000-pixel
		/// image, TopLeft is (-100,-200) and the crop is (100,200,800,600). In any other case a 1x1
		/// bitmap is returned.
		/// </summary>
		public Bitmap Snapshot
		{
			get
			{
				lock(_SyncRoot)
				{
					Point topLeft = TopLeft;
					if (topLeft.X <= 0 && topLeft.Y <= 0 && _WindowPixels != Size.Empty)
					{
						Rectangle croppingRect = new Rectangle(
							-topLeft.X,
							-topLeft.Y,
							_WindowPixels.Width,
							_WindowPixels.Height);
						GCHandle handle;
						Bitmap fullBmp = ToBitmap(ImageSize, _ImageBuffer, out handle);
						Bitmap croppedBmp = fullBmp.Clone(croppingRect, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
						// The wrapper reads the pinned array directly, so it is disposed before
						// the pin is freed.
						fullBmp.Dispose();
						handle.Free();
						return croppedBmp;
					}
					else
					{
						return new Bitmap(1, 1);
					}
				}
			}
			set
			{

				lock(_SyncRoot)
				{
					// The buffer and ImageSize describe a square, so other shapes are rejected.
					if (value.Width != value.Height)
					{
						throw new Exception("Bitmap must be square (w=h)");
					}
					// Records the new side in _Settings; the resized buffer this produces is then
					// replaced by the given bitmap's pixels.
					ImageSize = value.Width;
					_ImageBuffer = null;
					GC.Collect();
					_ImageBuffer = ToScanlines(value);
				}
			}
		}

		/// <summary>
		/// Setting it resizes the buffer and keeps the old picture centred.
		/// </summary>
		[Setting]
		[Obfuscation (Feature="renaming")]
		public int ImageSize
		{
			get 
			{
				lock (_SyncRoot)
				{
					return _Settings.ImageSize;
				}
			}
			set 
			{
				lock (_SyncRoot)
				{
					Resize(value);
				}
			}
		}

		/// <summary>
		/// Where the image's top-left corner sits in window pixels, with the image centred on the
		/// window. For an 800x600 window and overscan 1.5, the size is 1200 and the result is
		/// (-200,-300).
		/// </summary>
		[Setting]
		[Obfuscation (Feature="renaming")]
		public Point TopLeft
		{
			get 
			{ 
				lock (_SyncRoot)
				{
					int size = (int)(_OverscanFactor * NormalSize());
					int x = (_WindowPixels.Width - size) >> 1;
					int y = (_WindowPixels.Height - size) >> 1;

					return new Point(x, y);
				}
			}
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public Angle CanvasAzimuth
		{
			get 
			{ 
				lock (_SyncRoot)
				{
					return Angle.Deg(_CanvasAzimuth);
				}
			}
			set 
			{ 
				lock (_SyncRoot)
				{
					_CanvasAzimuth = value.InDeg;
				}
			}
		}

		/// <summary>
		/// The voyage handler's position converted to device pixels by the canvas context.
		/// </summary>
		private Point WindowVesselPosition
		{
			get { return _Canvas.GetContext().ToDev(SharedModuleManager.VoyageHandler.Position); }
		}

		#endregion // Other stuff

		#region Public and Internal methods

		/// <summary>
		/// Keeps the picture centred by offsetting it half the size difference. Shrinking 1000 to
		/// 800 gives a margin of 100, so the 800-pixel square at (100,100) is copied; growing 800
		/// to 1000 gives -100, so the whole old image is drawn at (100,100). Sizes at or below 1
		/// and unchanged sizes skip the copy but are still recorded.
		/// </summary>
		private void Resize(int newSize)
		{
			lock(_SyncRoot)
			{
				int oldSize = _Settings.ImageSize;

				if (newSize > InitialBitmapSize & oldSize != newSize)
				{
					Bitmap newBmp = new Bitmap(newSize, newSize);
					Graphics g = Graphics.FromImage(newBmp);
					GCHandle handle;
					Bitmap oldBmp = ToBitmap(oldSize, _ImageBuffer, out handle);
					int margin = (oldSize - newSize) / 2;
					if (margin > 0)
					{
						Rectangle destRect = new Rectangle(0, 0, newSize, newSize);
						g.DrawImage(oldBmp, destRect, margin, margin, newSize, newSize, GraphicsUnit.Pixel);
					}
					else
					{
						margin = -margin;
						Rectangle destRect = new Rectangle(margin, margin, oldSize, oldSize);
						g.DrawImage(oldBmp, destRect, 0, 0, oldSize, oldSize, GraphicsUnit.Pixel);
					}
					g.Dispose();
					oldBmp.Dispose();
					handle.Free();
					_ImageBuffer = null;
					GC.Collect();
					_ImageBuffer = ToScanlines(newBmp);
					newBmp.Dispose();

				}
				// The size is stored as a short, so it must not exceed 32767; non-positive sizes
				// are stored as 1.
				_Settings.ImageSize = (short)((newSize > 0) ? newSize : InitialBitmapSize);
			}
		}

		/// <summary>
		/// True when any image corner is farther from the vessel than the table's maximum radius.
		/// With a radius of 1024 and the vessel at the centre of a 2000-pixel image, the corners
		/// are about 1414 away, so the result is true.
		/// </summary>
		private bool HasUncoveredSpace()
		{
			Point windowVesselPosition = WindowVesselPosition;
			Point imgTopLeft = TopLeft;
			int dx = windowVesselPosition.X - imgTopLeft.X;
			int dy = windowVesselPosition.Y - imgTopLeft.Y;
			int maxR = Torrimex.Navsuite.PPI.LookUpTable.MetaData.m_max_radius;

			int dist = Distance(dx, dy, 0, 0);
			if (dist > maxR) return true;

			dist = Distance(dx, dy, ImageSize, 0);
			if (dist > maxR) return true;

			dist = Distance(dx, dy, 0, ImageSize);
			if (dist > maxR) return true;

			dist = Distance(dx, dy, ImageSize, ImageSize);
			if (dist > maxR) return true;

			return false;
		}

		/// <summary>
		/// Euclidean distance rounded by Convert.ToInt32, so (3,4) to (0,0) gives 5.
		/// </summary>
		private int Distance(int x0, int y0, int x1, int y1)
		{
			double xd = x0 - x1;
			double yd = y0 - y1;
			return Convert.ToInt32(Math.Sqrt(xd * xd + yd * yd));
		}


		#region ISpokeProcessor members

		/// <summary>
		/// Each spoke's azimuth is heading plus spoke azimuth plus offset minus the canvas
		/// rotation, all in 1/4096 of a turn.
		/// </summary>
		public unsafe void ProcessSpokes(ISpoke[] spokes)
		{
			lock (_SyncRoot)
			{
				Point windowVesselPosition = WindowVesselPosition;
				Point imgTopLeft = TopLeft;
				_Settings.BitmapVesselPosition = new Point(
					windowVesselPosition.X - imgTopLeft.X,
					windowVesselPosition.Y - imgTopLeft.Y);

				// Degrees become 1/4096 of a turn, so 90 degrees gives 1024.
				int canvasAzimuth4096 = Convert.ToInt32(_CanvasAzimuth * 4096 / 360);
				// The peak data is worked on in a stack copy for the whole batch and written back
				// at the end.
				byte* buffer = stackalloc byte[_PeakBufferController.Length];
				_PeakBufferController.Restore(buffer);
				// The image array stays pinned, and cannot be replaced, while every spoke in the
				// batch is drawn.
				fixed (int* image = _ImageBuffer)
				{
					foreach (ISpoke spoke in spokes)
					{
						// A negative heading means the spoke carries none, and the last known
						// heading is kept.
						if (spoke.Heading >= 0)
						{
							_IsHeadingFromSpoke = true;
							_Heading4096 = spoke.Heading;
						}
						else
						{
							_IsHeadingFromSpoke = false;
						}

						int azimuth = spoke.Azimuth + _ZeroAzimuth4096
							+ (_IsInHeadUpMode ? 0 : _Heading4096)
							- canvasAzimuth4096;
						// Masks the value to 0..4095; 4200 becomes 104 and -50 becomes 4046.
						azimuth &= 0x0FFF;

						if (_PrevAzimuth != -1)
						{
							// The gap is measured forward; over half a turn the spoke went back.
							int gap = (azimuth - _PrevAzimuth) & 0x0FFF;
							// Previous 100 and current 90 give (-10)&0xFFF = 4086, so the spoke
							// counts as reversed. A skipped spoke leaves _PrevAzimuth unchanged,
							// so the next gap is measured from the last drawn spoke; with Continue
							// the spoke is drawn without fill.
							if (gap > 2048)
							{
								if (_ReverseGapPolicy == ReverseGapPolicy.SkipAlways ||
									(_ReverseGapPolicy == ReverseGapPolicy.SkipForTrails && _Settings.TrailsEnabled))
								{
									continue;
								}
							}
							else if (gap > 2)
							{
								// The table has 2048 spokes a turn, so the gap is filled every
								// second azimuth.
								ISpoke fill = spoke;
								// Gaps of 2 or less are drawn directly; gaps from 3 up to
								// MaxGapSize repeat the arriving spoke.
								if (gap > _MaxGapSize)
								{
									switch (_BigGapPolicy)
									{
										case BigGapPolicy.Transparent:
											fill = null;
											break;
										case BigGapPolicy.Clear:
											fill = new FillSpoke(spoke, 0);
											break;
										case BigGapPolicy.Intensity1:
											fill = new FillSpoke(spoke, 1);
											break;
									}
								}
								// Fill spokes go every two steps after the previous azimuth:
								// previous 100 and current 110 draw fills at 102, 104, 106 and
								// 108, then the spoke at 110. Previous 4090 and current 6 draw at
								// 4092, 4094, 0, 2 and 4, and the fill at 0 raises the full-sweep
								// event.
								int start = _PrevAzimuth;
								for (int step = 2; fill != null && step < gap; step += 2)
								{
									DrawSpoke(fill, (start + step) & 0x0FFF, image, buffer);
								}
							}
						}
						DrawSpoke(spoke, azimuth, image, buffer);
					}
				}
				_PeakBufferController.Save(buffer);
				// Counts every spoke in the batch, skipped ones included, and passes the last
				// drawn azimuth.
				_RedrawPolicy.Notify(spokes.Length, _LastNumber);
			}
		}

		private unsafe void DrawSpoke(ISpoke spoke, int azimuth, int* image, byte* buffer)
		{
			// A smaller azimuth less than half a turn ahead means the sweep passed 0.
			if (azimuth < _PrevAzimuth && ((azimuth - _PrevAzimuth) & 0x0FFF) <= 2048)
			{
				// Previous 4094 and current 2 give (2-4094)&0xFFF = 4, so a sweep is counted;
				// previous 100 and current 90 give 4086, so a reversal is not counted. The event
				// runs while the caller holds _SyncRoot.
				_Settings.DecayCounter++;
				if (_FullSweepEvent != null)
				{
					_FullSweepEvent();
				}
			}
			// The scan converter gets the azimuth only through the settings, so it must be set
			// before Draw.
			_Settings.Azimuth = azimuth;
			_ScanConverter.Draw(spoke, image, buffer);
			_PrevAzimuth = azimuth;
			_LastNumber = azimuth;
		}

		/// <summary>
		/// Fills a big gap with one intensity over the range of the spoke after it.
		/// </summary>
		private class FillSpoke : ISpoke
		{
			private ISpoke _Spoke;
			private int _Intensity;

			public FillSpoke(ISpoke spoke, int intensity)
			{
				_Spoke = spoke;
				_Intensity = intensity;
			}

			public int Azimuth { get { return _Spoke.Azimuth; } }
			public int Heading { get { return _Spoke.Heading; } }
			public int Range { get { return _Spoke.Range; } }
			public int NumSamples { get { return _Spoke.NumSamples; } }

			/// <summary>
			/// The index is ignored, so every sample has the same intensity.
			/// </summary>
			public int Sample(int index)
			{
				return _Intensity;
			}
		}

		#endregion // ISpokeProcessor members

		/// <summary>
		/// Clears both the image and the peak data; after Dispose the buffer is null and the call
		/// returns at once.
		/// </summary>
		public void ClearBuffers()
		{
			lock (_SyncRoot)
			{
				if (_ImageBuffer == null)
				{
					return;
				}
			
				if (_ImageBuffer != null)
				{
					Array.Clear(_ImageBuffer, 0, _ImageBuffer.Length);
				}
				if (_PeakBufferController != null)
				{
					_PeakBufferController.Clear();
				}
			}
		}

		/// <summary>
		/// Only shifts pixels; what moves out of the square is lost, and uncovered space becomes
		/// transparent or hatched.
		/// </summary>
		public void Pan(int dx, int dy)
		{
			lock (_SyncRoot)
			{
				Matrix m = new Matrix();
				m.Translate(dx, dy, MatrixOrder.Append);
				TransformImageBuffer(m);
				m.Dispose();
			}
		}

		/// <summary>
		/// The canvas azimuth change is recorded first so that later spokes are offset by it. The
		/// pivot is converted from window to image coordinates, and the picture is turned by the
		/// negated angle to match that offset.
		/// </summary>
		public void RotateAt(Size windowSize, double resolution, double angleDegrees, Point rotationCenter)
		{
			lock (_SyncRoot)
			{
				double azimuthInDegrees = _Canvas.Azimuth.InDeg;
				_CanvasAzimuth += angleDegrees;

				SetSize(windowSize, resolution);
				Point apparentTopLeft = TopLeft;
				float x = rotationCenter.X - apparentTopLeft.X;
				float y = rotationCenter.Y - apparentTopLeft.Y;
				Matrix m = new Matrix();
				m.RotateAt((float)-angleDegrees, new PointF(x, y), MatrixOrder.Append);
				TransformImageBuffer(m);
				m.Dispose();
			}
		}

		/// <summary>
		/// Like RotateAt, but the pivot is the window centre. For an 800x600 window with TopLeft
		/// (-200,-300), the pivot is (600,600) in the image, its centre for a 1200-pixel side.
		/// </summary>
		public void Rotate(Size windowSize, double resolution, double angleDegrees)
		{
			lock (_SyncRoot)
			{
				_CanvasAzimuth += angleDegrees;

				SetSize(windowSize, resolution);
				float x = windowSize.Width / 2f;
				float y = windowSize.Height / 2f;
				Point apparentTopLeft = TopLeft;
				float rotationCenterX = x - apparentTopLeft.X;
				float rotationCenterY = y - apparentTopLeft.Y;
				Matrix m = new Matrix();
				m.RotateAt((float)-angleDegrees, new PointF(rotationCenterX, rotationCenterY), MatrixOrder.Append);
				TransformImageBuffer(m);
				m.Dispose();
			}
		}

		public void Scale(Size windowSize, double resolution, double factor, float zoomCenterX, float zoomCenterY)
		{
			lock (_SyncRoot)
			{
				// SetSize records the window and resolution before TopLeft is read, and the peak
				// data is cleared because it no longer matches the rescaled picture.
				SetSize(windowSize, resolution);
				_PeakBufferController.Clear();
				Point apparentTopLeft = TopLeft;
				float s = (float)factor;
				Matrix m = new Matrix();

				// Set origin of transform to zoom center
				m.Translate(apparentTopLeft.X - zoomCenterX, apparentTopLeft.Y - zoomCenterY, MatrixOrder.Append);

				// Zoom
				m.Scale(s, s, MatrixOrder.Append);

				// Set origin of the transform to the canvas center
				Point canvasCenter = _Canvas.GetCanvasCenter();
				m.Translate(canvasCenter.X - apparentTopLeft.X, canvasCenter.Y - apparentTopLeft.Y, MatrixOrder.Append);
				TransformImageBuffer(m);
				m.Dispose();
	
				// After zooming in, if the moved picture no longer reaches every corner within the
				// table radius, the whole image is cleared instead of being kept.
				if (factor > 1 && HasUncoveredSpace())
				{
					ClearBuffers();
				}
			}
		}

		#region Private methods

		/// <summary>
		/// Runs the alpha handler's Before hook, redraws the buffer through the matrix into a new
		/// bitmap, reads that bitmap back as the new buffer, then runs the After hook with the
		/// alpha captured at the start and writes that alpha back into the settings.
		/// </summary>
		private void TransformImageBuffer(Matrix m)
		{
			byte alpha = _Settings.Alpha;
			_AlphaHandler.Before(_ImageBuffer, _Settings.MaxTransparent);

			GCHandle handle;
			Bitmap oldBmp = ToBitmap(ImageSize, _ImageBuffer, out handle);
			Bitmap newBmp = new Bitmap(ImageSize, ImageSize, PixelFormat.Format32bppArgb);
			Graphics g = Graphics.FromImage(newBmp);

			if (_ShowUnscannedAreas)
			{
				using (HatchBrush hb = new HatchBrush(HatchStyle.LightDownwardDiagonal, Color.Red, Color.Transparent))
				{
					g.FillRectangle(hb, 0, 0, newBmp.Width, newBmp.Height);
				}
			}
			// Modes other than NearestNeighbor blend neighbouring pixels, including the top byte
			// whose low four bits SetPalette reads as a palette index.
			g.InterpolationMode = _InterpolationMode;
			g.Transform = m;
			// SourceCopy copies source alpha as it is, so transparent pixels replace the hatch
			// instead of blending with it; the clip keeps libgdiplus, which clears all it may
			// paint under SourceCopy, to the moved image.
			g.SetClip(new Rectangle(0, 0, ImageSize, ImageSize));
			g.CompositingMode = CompositingMode.SourceCopy;
			g.DrawImageUnscaled(oldBmp, 0, 0);
			g.CompositingMode = CompositingMode.SourceOver;
			g.Dispose();
			oldBmp.Dispose();
			handle.Free();
			_ImageBuffer = null;
			GC.Collect();
			_ImageBuffer = ToScanlines(newBmp);
			newBmp.Dispose();

			_AlphaHandler.After(_ImageBuffer, alpha, _Settings.Colrs, _Settings.MaxTransparent);
			_Settings.Alpha = alpha;
		}

		#endregion

		/// <summary>
		/// Setting it applies the new alpha to the whole buffer at once.
		/// </summary>
		[Setting]
		[Obfuscation (Feature="renaming")]
		public byte Alpha
		{
			get 
			{ 
				lock (_SyncRoot)
				{
					return _Settings.Alpha;	
				}
			}
			set 
			{ 
				lock (_SyncRoot)
				{
					SetAlpha(value, true);
				}
			}
		}

		/// <summary>
		/// With updateImageNow false only the setting changes, and the pixels keep their old alpha.
		/// </summary>
		private void SetAlpha(byte alpha, bool updateImageNow)
		{
			lock (_SyncRoot)
			{
				_Settings.Alpha = alpha;
				if (updateImageNow)
				{
					AlphaHandlerCommon.SetAlpha(_ImageBuffer, alpha, _Settings.MaxTransparent);
				}
			}
		}

		/// <summary>
		/// Every pixel keeps its top byte, and bits 24 to 27 of that byte select the palette colour
		/// that is ORed in: 0xF3123456 becomes 0xF3000000 | colors[3]. The index runs from 0 to 15,
		/// so colors needs at least 16 entries.
		/// </summary>
		public unsafe void SetPalette(int[] colors, bool updateImage)
		{
			lock (_SyncRoot)
			{
				_Settings.SetPalette(colors);
				if (updateImage)
				{
					fixed(int* buffer = _ImageBuffer)
					{
						int length = _ImageBuffer.Length;
						for (int i = 0; i < length; i++)
						{
							int intensity = buffer[i];
							buffer[i] =
								(int)(intensity & 0xFF000000) |
								colors[(intensity & 0x0F000000) >> 24];
						}
					}
				}
			}
		}

		/// <summary>
		/// Only records values; a separate resize call is needed to fit the buffer to the new
		/// window.
		/// </summary>
		public void SetSize(Size windowPixels, double resolution)
		{
			lock(_SyncRoot)
			{
				_WindowPixels = windowPixels;
				_Settings.Resolution = resolution;
			}
		}

		/// <summary>
		/// For an 800x600 window and overscan 1.5 the side becomes 1200; before SetSize the result
		/// is 0, which is stored as 1.
		/// </summary>
		public void Resize()
		{
			lock (_SyncRoot)
			{
				Resize(Convert.ToInt32(NormalSize() * _OverscanFactor));
			}
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public Size WindowSize
		{
			get
			{
				lock(_SyncRoot)
				{
					return _WindowPixels;
				}
			}
		}
		
		[Setting]
		[Obfuscation (Feature="renaming")]
		public double Resolution
		{
			get
			{
				lock (_SyncRoot)
				{
					return _Settings.Resolution;
				}
			}
		}

		public void SetTrails(byte cycle, byte step, byte loThresh, byte hiThresh)
		{
			lock(_SyncRoot)
			{
				_Settings.SetTrails(cycle, step, loThresh, hiThresh);
			}
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public byte DecayCycle
		{
			get { return _Settings.DecayCycle; }
			set { _Settings.DecayCycle = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public byte DecayCounter
		{
			// Incremented in DrawSpoke on every full sweep.
			get { return _Settings.DecayCounter; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public byte DecayLowerThreshold
		{
			get { return _Settings.DecayLowerThreshold; }
			set { _Settings.DecayLowerThreshold = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public byte DecayUpperThreshold
		{
			get { return _Settings.DecayUpperThreshold; }
			set { _Settings.DecayUpperThreshold = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public byte DecayStep
		{
			get { return _Settings.DecayStep; }
			set { _Settings.DecayStep = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public bool TrailsEnabled
		{
			get { return _Settings.TrailsEnabled; }
			set { _Settings.TrailsEnabled = value; }
		}

		[Setting]
		[Obfuscation (Feature="renaming")]
		public double OverscanFactor
		{
			get 
			{ 
				lock(_SyncRoot)
				{
					return _OverscanFactor;
				}
			}
			// Setting it resizes the buffer at once for the current window.
			set 
			{ 
				lock(_SyncRoot)
				{
					_OverscanFactor = value;
					Resize(Convert.ToInt32(NormalSize() * _OverscanFactor));
				}
			}
		}

		private int NormalSize()
		{
			lock (_SyncRoot)
			{
				return System.Math.Max(_WindowPixels.Width, _WindowPixels.Height);
			}
		}

		#endregion // Public and Internal methods

		#region Helper methods

		public static int[] TestPalette = new int[] {
				0x00FFFFFF, 0x01FF0000, 0x0200FF00, 0x030000FF,
				0x04FFFF00, 0x0500FFFF, 0x06FF00FF, 0x0780FF00,
				0x08FF8000, 0x098000FF, 0x0AFF0080, 0x0B0080FF,
				0x0C00FF80, 0x0DFFFFFF, 0x0E000000, 0x0F808080};

		public static int[] ToScanlines(Bitmap bmp)
		{
			return ToScanlines(bmp, 0xFF);
		}

		/// <summary>
		/// opacity &lt;&lt; 28 keeps only the low four bits of opacity as the top nibble, so 0x0A
		/// gives 0xA0000000, and the pixel's other 28 bits are kept. At 0xFF the pixels are copied
		/// unchanged.
		/// </summary>
		public static unsafe int[] ToScanlines(Bitmap bmp, byte opacity)
		{
			int nAlpha = opacity << 28;
			
			BitmapData bda = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			int* buffer = (int*)bda.Scan0.ToPointer();
			
			// With four-byte pixels the rows have no padding, so the locked data reads as one run
			// of Width*Height ints.
			int length = bda.Width * bda.Height;
			int[] intBuffer = new int[length];

			if (opacity == 0xFF)
			{
				for (int i = 0; i < length; i++)
				{
					intBuffer[i] = buffer[i];
				}
			}
			else
			{
				for (int i = 0; i < length; i++)
				{
					intBuffer[i] = nAlpha | (0x0FFFFFFF & buffer[i]);
				}
			}
            bmp.UnlockBits(bda);
			return intBuffer;
		}

		private static int[] CreateInt32Buffer(int size)
		{
			return new int[size * size];
		}

		private static Bitmap ToBitmap(int size, Object buffer, out GCHandle handle)
		{
			// The bitmap points into the array's memory, so the caller frees the pin once the
			// bitmap is disposed.
			handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			try
			{
				IntPtr pointer = handle.AddrOfPinnedObject();
				// The stride is size*4 bytes, so the array must hold at least size*size ints; if
				// construction throws, the pin is freed before the exception is rethrown.
				Bitmap bmp = new Bitmap(size, size, size << 2,
					PixelFormat.Format32bppArgb, pointer);
				return bmp;
			}
			catch
			{
				handle.Free();
				throw;
			}
		}

		#endregion // Helper methods

		#region IDisposable members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Dispose() is the only caller. The redraw policy is disabled, disposed when disposable
		/// and replaced by RedrawNone, so later policy property calls still have an object. The
		/// buffers are dropped and both settings registrations are removed.
		/// </summary>
		private void Dispose(bool appCall)
		{
			if (!_Disposed)
			{
				if (appCall)
				{
					_RedrawPolicy.Enabled = false;
					IDisposable iDisposable = _RedrawPolicy as IDisposable;
					if (iDisposable != null)
					{
						iDisposable.Dispose();
					}
					_RedrawPolicy = new RedrawNone();
					
					_ImageBuffer = null;
					SettingsManager.Instance.Unregister(_PeakBufferController);
					_PeakBufferController = null;

					SettingsManager.Instance.Unregister(this);
				
					GC.Collect();
				}
			
				_Disposed = true;
			}
		}

		public override string ToString()
		{
			// Labels the controller with the first four characters of its canvas ID.
			return "PPI(" + _Canvas.ID.ToString().Substring(0, 4) + ")";
		}

		#endregion // IDisposable members
	}
}

/*
 * Builds one bitmap of a whole image level from its tiles, drawing only the tiles on the median
 * focal plane. Callers add each tile's FrameReference with AddOriginMetadata and its encoded bytes
 * with AddOriginFrame in matching order, because the nth frame is paired with the nth metadata
 * entry through a running counter. ProcessNewTileImages drains the queued frames in batches under
 * m_FrameSync. The first successful run picks the median Z and allocates the full-size thumbnail
 * from the first matching tile, and later runs draw further tiles into it. DrawTile decodes each
 * tile and copies or ORs its pixels at the tile's offset, applying per-optical-path palette colors
 * when segmented palettes exist.
 */
using _fenlaVik.Colors;
using _fenlaVik.Interfaces;
using _fenlaVik.VRs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using static _fenlaVik.MultiResolutionNavigationModule;

namespace _fenlaVik.MapHandlers
{
	internal class ThumbnailGenerator
	{
		internal Bitmap Thumbnail { get; private set; }
		/// <summary>
		/// Guards the metadata list, the pending frame queue and the frame counter, which producers
		/// fill while ProcessNewTileImages drains them.
		/// </summary>
		private object m_FrameSync = new();
		/// <summary>
		/// Distinct Z offsets seen in the metadata, kept sorted so the median can be taken by
		/// index; it keeps accumulating across first runs that fail.
		/// </summary>
		private SortedSet<double> m_ZCoords = new();
		private WSIImageBase m_Origin;
		/// <summary>
		/// One entry per origin frame in arrival order; it is never trimmed, so
		/// m_ProcessedTileImageCounter indexes the entry for the frame being drawn.
		/// </summary>
		private List<FrameReference> m_ThumbnailOriginMetadata;
		/// <summary>
		/// Encoded frames not yet processed; each batch is removed from the front once handled.
		/// </summary>
		private List<ByteStream> m_ThumbnailOriginFrames;
		/// <summary>
		/// Total frames ever added, never decremented, unlike the queue length.
		/// </summary>
		private uint m_ThumbnailOriginFrameCount;
		private double m_CenterFocalCoord;
		/// <summary>
		/// Metadata index of the next frame to handle, advanced for every frame consumed, whether
		/// drawn or skipped, so frames and metadata stay paired.
		/// </summary>
		private int m_ProcessedTileImageCounter;
		private int m_ZStackCountWithExtendedPlain;
		/// <summary>
		/// Batch size at which AddOriginFrame signals readiness and ProcessIfEnough starts
		/// processing.
		/// </summary>
		internal static int c_MinThumbnailTileCountToProcess = 5;

		internal int OriginMetaframeCount => m_ThumbnailOriginMetadata.Count;
		/// <summary>
		/// When true, the first run does not wait for every expected Z plane to appear in the
		/// metadata.
		/// </summary>
		internal bool HasExtendedFocus { private get; set; }

		internal ThumbnailGenerator(WSIImageBase Origin, int ZStackCountWithExtendedPlain)
		{
			m_Origin = Origin;
			m_ThumbnailOriginMetadata = new List<FrameReference>();
			m_ThumbnailOriginFrames = new List<ByteStream>();
			m_ZStackCountWithExtendedPlain = ZStackCountWithExtendedPlain;
		}

		internal void Dispose()
		{
			Thumbnail.Dispose();
		}

		internal void AddOriginMetadata(FrameReference FrameReference)
		{
			lock (m_FrameSync)
			{
				m_ThumbnailOriginMetadata.Add(FrameReference);
			}
		}

		/// <summary>
		/// Returns true once at least c_MinThumbnailTileCountToProcess frames are queued, e.g. on
		/// the fifth pending frame with the default of 5.
		/// </summary>
		internal bool AddOriginFrame(ByteStream Frame)
		{
			lock (m_FrameSync)
			{
				m_ThumbnailOriginFrames.Add(Frame);
				m_ThumbnailOriginFrameCount++;
				return m_ThumbnailOriginFrames.Count >= c_MinThumbnailTileCountToProcess;
			}
		}

		internal void ProcessIfEnough()
		{
			// Tests the running total rather than the queue length, so after five frames have
			// arrived any call processes whatever is queued.
			if (m_ThumbnailOriginFrameCount >= c_MinThumbnailTileCountToProcess)
			{
				ProcessNewTileImages();
			}
		}

		internal void ProcessNewTileImages()
		{
			int originTileImagesCount;
			List<ByteStream> originTileBitmaps = new();

			lock (m_FrameSync)
			{
				// Does nothing while any frame lacks its FrameReference, because frames are
				// matched to metadata by position.
				if (m_ThumbnailOriginFrameCount > m_ThumbnailOriginMetadata.Count)
				{
					return;
				}
				originTileImagesCount = m_ThumbnailOriginFrames.Count;
				if (originTileImagesCount == 0)
				{
					return;
				}
				// Copies the queue so that decoding and drawing run outside the lock.
				originTileBitmaps.AddRange(m_ThumbnailOriginFrames);
			}

			int originTileImagesProcessedCounter = 0;
			bool isfirstRun = Thumbnail == null;
			System.Drawing.Image firstTileImage = null;

			if (isfirstRun)
			{
				// Without a central Z the batch stays queued and is retried on the next call.
				if (!CalcCenterZCoord())
				{
					return;
				}

				// Skips leading frames on other planes, still advancing the metadata counter so
				// the pairing holds.
				while (originTileImagesProcessedCounter < originTileImagesCount)
				{
					if (m_ThumbnailOriginMetadata[m_ProcessedTileImageCounter].ZOffsetinSlideCoordinateSystem == m_CenterFocalCoord)
					{
						break;
					}
					originTileImagesProcessedCounter++;
					m_ProcessedTileImageCounter++;
				}

				// No frame in this batch lies on the central plane, so the whole batch is dropped
				// and the thumbnail stays unallocated until a later batch.
				if (originTileImagesProcessedCounter >= originTileImagesCount)
				{
					lock (m_FrameSync)
					{
						m_ThumbnailOriginFrames.RemoveRange(0, originTileImagesCount);
					}
					return;
				}

				// The first central tile sizes the thumbnail and comes back already decoded, so it
				// is drawn without a second decode.
				firstTileImage = CreateEmptyThumbnail(originTileBitmaps[originTileImagesProcessedCounter]);
			}

			Rectangle Rect = new(0, 0, Thumbnail.Width, Thumbnail.Height);
			BitmapData TargetBmpData = Thumbnail.LockBits(Rect, ImageLockMode.ReadWrite, Thumbnail.PixelFormat);
			IntPtr TargetPtr = TargetBmpData.Scan0;
			// Stride is negative for bottom-up bitmaps, hence Math.Abs; pixels are edited in this
			// managed copy.
			int TargetValuesLength = Math.Abs(TargetBmpData.Stride) * Thumbnail.Height;
			byte[] TargetRgbValues = new byte[TargetValuesLength];
			Marshal.Copy(TargetPtr, TargetRgbValues, 0, TargetValuesLength);

			try
			{
				// Drawing the first central tile consumes it, so both counters move past it before
				// the loop continues.
				if (isfirstRun)
				{
					DrawTile(firstTileImage, TargetBmpData, TargetRgbValues);
					originTileImagesProcessedCounter++;
					m_ProcessedTileImageCounter++;
				}

				// Frames off the central plane are consumed but not drawn.
				while (originTileImagesProcessedCounter < originTileImagesCount)
				{
					if (m_ThumbnailOriginMetadata[m_ProcessedTileImageCounter].ZOffsetinSlideCoordinateSystem == m_CenterFocalCoord)
					{
						DrawTile(originTileBitmaps[originTileImagesProcessedCounter], TargetBmpData, TargetRgbValues);
					}
					originTileImagesProcessedCounter++;
					m_ProcessedTileImageCounter++;
				}
			}
			finally
			{
				// Changes are made in a managed copy and written back before unlocking, or they
				// would be lost. A tile that fails to decode still unlocks the bits and drops the
				// batch.
				Marshal.Copy(TargetRgbValues, 0, TargetPtr, TargetValuesLength);
				Thumbnail.UnlockBits(TargetBmpData);

				lock (m_FrameSync)
				{
					// Removes only the snapshot; frames queued in the meantime remain for the next
					// call.
					m_ThumbnailOriginFrames.RemoveRange(0, originTileImagesCount);
				}
			}
		}

		/// <summary>
		/// Zero until a first run has found the central Z.
		/// </summary>
		internal double GetCenterFocalCoord() => m_CenterFocalCoord;

		private void DrawTile(ByteStream CurrentTileBitmap, BitmapData TargetBmpData, byte[] TargetRgbValues)
		{
			// The decoder is chosen by the origin's transfer syntax, and the decoded image goes to
			// the overload that copies pixels.
			if (GetIsJpeg2000Source())
			{
				DrawTile(UncompressJpeg2000Tile(CurrentTileBitmap), TargetBmpData, TargetRgbValues);
			}
			else
			{
				DrawTile(System.Drawing.Image.FromStream(CurrentTileBitmap), TargetBmpData, TargetRgbValues);
			}
		}

		private void DrawTile(System.Drawing.Image CurrentTileBitmap, BitmapData TargetBmpData, byte[] TargetRgbValues)
		{
			bool isPseudoColor = false;
			bool combineTile = false;
			ushort[] RGBIntensities = null;
			int opticalPathIndex = -1;

			// Segmented palettes mark per-optical-path coloring; a tile whose optical path has a
			// palette is ORed into the thumbnail instead of overwriting it.
			if (m_Origin.CommonImageData.OpticalData.SegmentedPalettes != null)
			{
				ColorPalette colorPalette = CurrentTileBitmap.Palette;
				System.Drawing.Color[] colors = colorPalette.Entries;
				string opticalPathIdentifier =
					m_ThumbnailOriginMetadata[m_ProcessedTileImageCounter].OpticalPathIdentifier.ToString();
				opticalPathIndex = (int)m_Origin.OpticalData.GetIndex(opticalPathIdentifier);
				if (m_Origin.CommonImageData.OpticalData.SegmentedPalettes.ContainsKey(opticalPathIndex))
				{
					combineTile = true;
					RGBIntensities = m_Origin.CommonImageData.OpticalData.SegmentedPalettes[opticalPathIndex];
					int entriesCount = CurrentTileBitmap.Palette.Entries.Count();
					if (entriesCount > 0)
					{
						for (int i = 0; i < entriesCount; i++)
						{
							// An indexed tile gets a ramp from black to the palette color: entry i
							// becomes i times each intensity over 255, e.g. intensities
							// (255,128,0) turn entry 200 into (200,100,0) with integer division.
							colors[i] = System.Drawing.Color.FromArgb(i * RGBIntensities[0] / 255,
								i * RGBIntensities[1] / 255, i * RGBIntensities[2] / 255);
						}
						// The Palette getter returns a copy, so the edited palette must be
						// assigned back to take effect.
						CurrentTileBitmap.Palette = colorPalette;
					}
					else if (!GetIsJpeg2000Source())
					{
						// A palette-colored tile without palette entries is colored per pixel
						// below instead.
						isPseudoColor = true;
					}
				}
			}

			PixelFormat targetPixelFormat =
				CurrentTileBitmap.PixelFormat == PixelFormat.Format8bppIndexed
					? PixelFormat.Format24bppRgb
					: CurrentTileBitmap.PixelFormat;
			// 8-bit indexed tiles are rendered into a 24bpp copy so the byte copy reads three RGB
			// bytes per pixel, matching the format the thumbnail was created with.
			using (Bitmap CurrentTileBitmapToGetData =
				CurrentTileBitmap.PixelFormat == PixelFormat.Format8bppIndexed
					? new Bitmap(CurrentTileBitmap.Width, CurrentTileBitmap.Height, targetPixelFormat)
					: CurrentTileBitmap as Bitmap)
			{
				if (CurrentTileBitmap.PixelFormat == PixelFormat.Format8bppIndexed)
				{
					using (System.Drawing.Graphics g =
						System.Drawing.Graphics.FromImage(CurrentTileBitmapToGetData))
					{
						g.DrawImageUnscaled(CurrentTileBitmap, 0, 0);
					}
				}
				Rectangle Rect = new(0, 0, CurrentTileBitmapToGetData.Width, CurrentTileBitmapToGetData.Height);
				BitmapData SourceBmpData = CurrentTileBitmapToGetData.LockBits(Rect, ImageLockMode.ReadOnly,
					CurrentTileBitmapToGetData.PixelFormat);
				IntPtr SourcePtr = SourceBmpData.Scan0;
				int SourceValuesLength = Math.Abs(SourceBmpData.Stride) * CurrentTileBitmapToGetData.Height;
				byte[] SourceRgbValues = new byte[SourceValuesLength];
				Marshal.Copy(SourcePtr, SourceRgbValues, 0, SourceValuesLength);

				// Frame positions are 1-based; e.g. column 257 becomes pixel 256, then byte offset
				// 768 at 3 bytes per pixel.
				int SourceCol = m_ThumbnailOriginMetadata[m_ProcessedTileImageCounter].TopLeftColOfVolFrame - 1;
				int SourceRow = m_ThumbnailOriginMetadata[m_ProcessedTileImageCounter].TopLeftRowOfVolFrame - 1;

				// Bytes per thumbnail pixel: 6 for 48bpp, otherwise 3.
				int ChannelCount =
					Thumbnail.PixelFormat == PixelFormat.Format48bppRgb
						? 2 * 3
						: 3 * 1;
				SourceCol *= ChannelCount;

				if (isPseudoColor && CurrentTileBitmap.PixelFormat == PixelFormat.Format24bppRgb)
				{
					//we are considering PhysicalChannelCount as 3 all the time
					int physicalChannelCount = GetChannelCount(3, opticalPathIndex);
					ushort[][] pseudoColorMaxIntensities =
						GetPseudoColorMaxIntensities(physicalChannelCount, opticalPathIndex);
					// Both loops stop at the thumbnail's bottom and right edges, so tiles at the
					// border are clipped.
					for (int y = 0; y < CurrentTileBitmapToGetData.Height && (SourceRow + y) < Thumbnail.Height; y++)
					{
						for (int x = 0;
							x < CurrentTileBitmapToGetData.Width && (SourceCol + (x * ChannelCount)) < (Thumbnail.Width * ChannelCount);
							x++)
						{
							for (int colorIndex = 0; colorIndex < physicalChannelCount; colorIndex++)
							{
								// Each source byte scales the palette color of its channel, e.g.
								// 200 with a maximum of 128 gives 200*128/255 = 100; with
								// combineTile the results are ORed so the channels accumulate.
								byte intensity = SourceRgbValues[y * SourceBmpData.Stride + (x * 3) + colorIndex];
								for (int i = 0; i < 3; i++)
								{
									byte normalizedRGBIntensity =
										(byte)((intensity *
										        pseudoColorMaxIntensities[colorIndex][i]) /
										       255);
									if (combineTile)
									{
										TargetRgbValues[(SourceRow + y) * TargetBmpData.Stride + SourceCol +
										       (x * 3) +
										       i] |=
											normalizedRGBIntensity;
									}
									else
									{
										TargetRgbValues[(SourceRow + y) * TargetBmpData.Stride + SourceCol +
										       (x * 3) +
										       i] = normalizedRGBIntensity;
									}
								}
							}
						}
					}
				}
				else
				{
					for (int y = 0; y < CurrentTileBitmapToGetData.Height && (SourceRow + y) < Thumbnail.Height; y++)
					{
						// Copies raw bytes across the full source stride, clipped at the thumbnail
						// row's byte width; ORing lets several optical paths share one thumbnail.
						for (int x = 0; x < (SourceBmpData.Stride) && (SourceCol + x) < (Thumbnail.Width * ChannelCount); x++)
						{
							if (combineTile)
							{
								TargetRgbValues[(SourceRow + y) * TargetBmpData.Stride + SourceCol + x] |=
									SourceRgbValues[y * SourceBmpData.Stride + x];
							}
							else
							{
								TargetRgbValues[(SourceRow + y) * TargetBmpData.Stride + SourceCol + x] =
									SourceRgbValues[y * SourceBmpData.Stride + x];
							}
						}
					}
				}

				CurrentTileBitmapToGetData.UnlockBits(SourceBmpData);
				// An indexed tile was drawn into a copy, so the decoded tile itself is released here.
				if (CurrentTileBitmapToGetData != CurrentTileBitmap)
					CurrentTileBitmap.Dispose();
			}
		}

		private bool CalcCenterZCoord()
		{
			lock (m_FrameSync)
			{
				foreach (var meta in m_ThumbnailOriginMetadata)
				{
					m_ZCoords.Add(meta.ZOffsetinSlideCoordinateSystem);
				}
			}
			// Unless extended focus is set, the count of distinct Z offsets must reach the
			// expected plane count, so the median is not taken from a partial stack.
			if (!HasExtendedFocus && m_ZCoords.Count < m_ZStackCountWithExtendedPlain)
			{
				return false;
			}
			// Median of the sorted distinct offsets, the upper middle for an even count, e.g.
			// {0,1,2,3} gives 2.
			m_CenterFocalCoord = m_ZCoords.ToArray()[m_ZCoords.Count / 2];
			return true;
		}

		private System.Drawing.Image CreateEmptyThumbnail(ByteStream FirstTile)
		{
			int maxcol = 0;
			int maxrow = 0;
			lock (m_FrameSync)
			{
				foreach (var meta in m_ThumbnailOriginMetadata)
				{
					if (meta.TopLeftColOfVolFrame > maxcol)
					{
						maxcol = meta.TopLeftColOfVolFrame;
					}
					if (meta.TopLeftRowOfVolFrame > maxrow)
					{
						maxrow = meta.TopLeftRowOfVolFrame;
					}
				}
			}

			System.Drawing.Image Image;
			PixelFormat pixelFormat;
			if (GetIsJpeg2000Source())
			{
				Image = UncompressJpeg2000Tile(FirstTile);
				pixelFormat = Image.PixelFormat;
			}
			else
			{
				Image = System.Drawing.Image.FromStream(FirstTile);
				// Indexed tiles are promoted to 24bpp, matching how DrawTile converts them.
				pixelFormat = Image.PixelFormat == PixelFormat.Format8bppIndexed
					? PixelFormat.Format24bppRgb
					: Image.PixelFormat;
			}

			// Sized to the whole level's pixel matrix, so tiles land at their native positions
			// without scaling.
			Thumbnail = new Bitmap((int)m_Origin.TotalPixelMatrixColumns, (int)m_Origin.TotalPixelMatrixRows, pixelFormat);

			// Only images without palettes get a white background; with palettes tiles are ORed
			// in, and ORing into 0xFF bytes would leave every byte at 0xFF.
			if (m_Origin.CommonImageData.OpticalData.SegmentedPalettes == null)
			{
				using (System.Drawing.Graphics graph = System.Drawing.Graphics.FromImage(Thumbnail))
				{
					graph.FillRectangle(System.Drawing.Brushes.White, 0, 0,
						Thumbnail.Width, Thumbnail.Height);
				}
			}

			return Image;
		}

		private bool GetIsJpeg2000Source()
		{
			string SourceTransferSyntax = m_Origin.CommonImageData.TransferSyntax;
			// True for any of the four JPEG 2000 enum values mapped from the source's transfer
			// syntax string.
			return TypeHelper.WSIUsableTransferSyntaxesMapperToEnumsTable[SourceTransferSyntax] ==
			       WSITransferSyntaxes.JPEG2000 ||
			       TypeHelper.WSIUsableTransferSyntaxesMapperToEnumsTable[SourceTransferSyntax] ==
			       WSITransferSyntaxes.JPEG2000Lossless ||
			       TypeHelper.WSIUsableTransferSyntaxesMapperToEnumsTable[SourceTransferSyntax] ==
			       WSITransferSyntaxes.JPEG2000MC ||
			       TypeHelper.WSIUsableTransferSyntaxesMapperToEnumsTable[SourceTransferSyntax] ==
			       WSITransferSyntaxes.JPEG2000MCLossless;
		}

		private int GetChannelCount(int PhysicalChannelCount, int OpticalPathOrdinalIndex)
		{
			// Starts from three and drops one for each of the next two optical path indices
			// without a palette, e.g. index 4 with palettes for 4 and 5 but not 6 gives 2; a
			// single physical channel returns 1 at once.
			if (PhysicalChannelCount == 1)
			{
				return 1;
			}
			if (!m_Origin.CommonImageData.OpticalData.SegmentedPalettes.ContainsKey(OpticalPathOrdinalIndex + 2))
			{
				PhysicalChannelCount--;
			}
			if (!m_Origin.CommonImageData.OpticalData.SegmentedPalettes.ContainsKey(OpticalPathOrdinalIndex + 1))
			{
				PhysicalChannelCount--;
			}

			return PhysicalChannelCount;
		}

		private ushort[][] GetPseudoColorMaxIntensities(int ChannelCount, int OpticalPathIndex)
		{
			ushort[][] Ret = new ushort[ChannelCount][];

			for (int i = 0; i < ChannelCount; i++)
			{
				Ret[i] = new ushort[3];
				// Palette triples are red, green, blue, and are reversed here because GDI+ 24bpp
				// pixels store their bytes as blue, green, red.
				Ret[i][0] = m_Origin.CommonImageData.OpticalData.SegmentedPalettes[OpticalPathIndex + i][2];
				Ret[i][1] = m_Origin.CommonImageData.OpticalData.SegmentedPalettes[OpticalPathIndex + i][1];
				Ret[i][2] = m_Origin.CommonImageData.OpticalData.SegmentedPalettes[OpticalPathIndex + i][0];
			}

			return Ret;
		}

		private System.Drawing.Image UncompressJpeg2000Tile(ByteStream CompressedTile)
		{
			string opticalPathIdentifier =
				m_ThumbnailOriginMetadata[m_ProcessedTileImageCounter].OpticalPathIdentifier.ToString();
			int opticalPathIndex = (int)m_Origin.CommonImageData.OpticalData.GetIndex(opticalPathIdentifier);
			bool isPseudoColor = m_Origin.CommonImageData.OpticalData.SegmentedPalettes != null &&
			                     m_Origin.CommonImageData.OpticalData.SegmentedPalettes.ContainsKey(opticalPathIndex);
			m_Origin.RemoveJPEGHeaders(CompressedTile, out string ColorSpace);
			IDcmDataSet ds = __WrapperFactory.Instance.NewDcmDataSet();
			CompressedTile.Position = 0;
			throw new Exception("This code was optimized out, and should never reach this point");
		}
	}
}

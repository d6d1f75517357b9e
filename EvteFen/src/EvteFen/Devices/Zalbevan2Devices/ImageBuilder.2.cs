/*
 * Renders button images onto one device-sized bitmap laid out as a grid of cells. The constructor
 * sizes the bitmap from the display type. It then picks the row and column counts and the cell
 * size for that display type, with a separate cell size for Zalbevan60 devices. Last, it sizes the
 * per-button coordinate arrays and calls CalculateButtonCoordinates. AddButtonImage places each
 * image relative to the coordinates stored for its index.
 */
using System;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public partial class ImageBuilder : BitmapBuilder
    {
        private readonly Zalbevan2DeviceDisplayType displayType;

        private readonly DeviceType deviceType;

        private readonly int buttonCount;

        private readonly int rowCount;

        private readonly int columnCount;

        private readonly int buttonWidth;

        private readonly int buttonHeight;

        /// <summary>
        /// Holds the base X position of each button cell, indexed by button index; AddButtonImage
        /// adds its centering offset to this value.
        /// </summary>
        private int[] imageX;

        private int[] imageY;

        public Zalbevan2DeviceDisplayType DisplayType => displayType;

        public DeviceType DeviceType => deviceType;

        public int ButtonCount => buttonCount;

        public int RowCount => rowCount;

        public int ColumnCount => columnCount;

        public int ButtonWidth => buttonWidth;

        public int ButtonHeight => buttonHeight;

        public ImageBuilder(Zalbevan2DeviceDisplayType displayType, DeviceType deviceType)
            : base(displayType.GetWidth(), displayType.GetHeight())
        {
            this.displayType = displayType;
            this.deviceType = deviceType;
            // Selects the layout from the display type's byte value minus an embedded base value,
            // so each case label is an offset from that base; offset 1 is rejected.
            switch ((byte)displayType - EmbeddedData.GetIntValue(123))
            {
                case 0:
                    rowCount = EmbeddedData.GetIntValue(13);
                    columnCount = EmbeddedData.GetIntValue(18);
                    buttonWidth = EmbeddedData.GetIntValue(161);
                    buttonHeight = EmbeddedData.GetIntValue(161);
                    break;
                case 2:
                    rowCount = EmbeddedData.GetIntValue(13);
                    columnCount = EmbeddedData.GetIntValue(19);
                    buttonWidth = EmbeddedData.GetIntValue(161);
                    buttonHeight = EmbeddedData.GetIntValue(161);
                    break;
                case 3:
                    rowCount = EmbeddedData.GetIntValue(0);
                    columnCount = EmbeddedData.GetIntValue(0);
                    buttonWidth = EmbeddedData.GetIntValue(86);
                    buttonHeight = EmbeddedData.GetIntValue(86);
                    break;
                case 1:
                    throw displayType.GetUnknownDisplayTypeException();
                default:
                    // Offsets that the first switch does not match are tried again against a
                    // second embedded base value; offsets 2, 4 and 5 there are rejected.
                    switch ((byte)displayType - EmbeddedData.GetIntValue(165))
                    {
                        case 0:
                        case 6:
                            rowCount = EmbeddedData.GetIntValue(13);
                            columnCount = EmbeddedData.GetIntValue(1);
                            buttonWidth = EmbeddedData.GetIntValue(73);
                            buttonHeight = EmbeddedData.GetIntValue(161);
                            break;
                        case 1:
                            rowCount = EmbeddedData.GetIntValue(13);
                            columnCount = EmbeddedData.GetIntValue(19);
                            buttonWidth = EmbeddedData.GetIntValue(161);
                            buttonHeight = EmbeddedData.GetIntValue(161);
                            break;
                        case 3:
                            rowCount = EmbeddedData.GetIntValue(0);
                            columnCount = EmbeddedData.GetIntValue(0);
                            buttonWidth = EmbeddedData.GetIntValue(86);
                            buttonHeight = EmbeddedData.GetIntValue(86);
                            break;
                        case 2:
                        case 4:
                        case 5:
                            throw displayType.GetUnknownDisplayTypeException();
                        default:
                            // Anything left over is accepted only when it equals one more embedded
                            // value exactly; every other display type throws.
                            if ((byte)displayType != EmbeddedData.GetIntValue(90))
                            {
                                throw displayType.GetUnknownDisplayTypeException();
                            }

                            rowCount = EmbeddedData.GetIntValue(0);
                            columnCount = EmbeddedData.GetIntValue(0);
                            buttonWidth = EmbeddedData.GetIntValue(86);
                            buttonHeight = EmbeddedData.GetIntValue(86);
                            break;
                    }
                    break;
            }

            // Runs after the switch, so for Zalbevan60 devices it replaces the cell size chosen
            // above but keeps its row and column counts.
            if (deviceType.IsZalbevan60())
            {
                buttonWidth = EmbeddedData.GetIntValue(186);
                buttonHeight = EmbeddedData.GetIntValue(186);
            }

            // The arrays must exist at ButtonCount length before CalculateButtonCoordinates is
            // called, which is why this order is fixed.
            buttonCount = RowCount * ColumnCount;
            imageX = new int[ButtonCount];
            imageY = new int[ButtonCount];
            CalculateButtonCoordinates();
        }

        /// <summary>
        /// Indexes the array directly, so an index outside 0..ButtonCount-1 raises the array's own
        /// IndexOutOfRangeException and not the ArgumentException that AddButtonImage throws.
        /// </summary>
        public int GetX(int imageIndex)
        {
            return imageX[imageIndex];
        }

        public int GetY(int imageIndex)
        {
            return imageY[imageIndex];
        }

        public void AddButtonImage(int imageIndex, BitmapImage buttonImage)
        {
            // Rejects indexes below an embedded lower bound or at or above ButtonCount, before any
            // image work is done.
            if (imageIndex < EmbeddedData.GetIntValue(0) || imageIndex >= ButtonCount)
            {
                throw new ArgumentException("Invalid button imageIndex (" + imageIndex + ").", nameof(imageIndex));
            }

            var imageInfo = buttonImage.GetImageInfo();
            // An image with no readable info is skipped silently and nothing is drawn for that
            // button.
            if (imageInfo == null)
            {
                return;
            }

            // Only images wider or taller than the cell are resized, and smaller images are not
            // enlarged. The info is read again because the resize changes the dimensions used for
            // centering.
            if (imageInfo.Width > ButtonWidth || imageInfo.Height > ButtonHeight)
            {
                buttonImage.Resize(ButtonWidth, ButtonHeight);
                imageInfo = buttonImage.GetImageInfo();
            }

            // Offsets the image inside its cell by the spare width (and, on the next line, the
            // spare height) divided by an embedded divisor, so an image that fills the cell lands
            // exactly on the cell origin.
            var x = GetX(imageIndex) + ((ButtonWidth - imageInfo.Width) / EmbeddedData.GetIntValue(9));
            var y = GetY(imageIndex) + ((ButtonHeight - imageInfo.Height) / EmbeddedData.GetIntValue(9));
            DrawImage(buttonImage, x, y, (BitmapRotation)EmbeddedData.GetIntValue(0));
        }
    }
}

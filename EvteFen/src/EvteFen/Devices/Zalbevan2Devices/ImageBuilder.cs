/*
 * Composes per-button images onto one bitmap sized for a display of the device. The constructor
 * takes a grid and a button cell size from the display type and lets the device type override that
 * cell size. It then sizes the coordinate arrays to rows times columns and calls
 * CalculateButtonCoordinates, and GetX and GetY read those arrays. AddButtonImage checks the
 * index, shrinks an image that is larger than a cell, and draws it centered in that cell.
 */
using System;

namespace EvteFen.Devices.Zalbevan2Devices 
{
    // Public Classes

    public partial class ImageBuilder : BitmapBuilder
    {
        // Private Fields

        private Int32[] _imageX;
        private Int32[] _imageY;

        // Private Readonly Fields

        private readonly Zalbevan2DeviceDisplayType _displayType;
        private readonly DeviceType _deviceType;

        private readonly Int32 _buttonCount;
        private readonly Int32 _rowCount;
        private readonly Int32 _columnCount;

        private readonly Int32 _buttonWidth;
        private readonly Int32 _buttonHeight;

        // Public Readonly Properties

        public Zalbevan2DeviceDisplayType DisplayType => _displayType;

        public DeviceType DeviceType => _deviceType;

        public Int32 ButtonCount => _buttonCount;

        public Int32 RowCount => _rowCount;

        public Int32 ColumnCount => _columnCount;

        public Int32 ButtonWidth => _buttonWidth;

        public Int32 ButtonHeight => _buttonHeight;

        // Constructors

        public ImageBuilder(Zalbevan2DeviceDisplayType displayType, DeviceType deviceType) : base(displayType.GetWidth(), displayType.GetHeight())
        {
            _displayType = displayType;
            _deviceType = deviceType;

            // Side strips get one column of tall cells and the center gets a three-by-four grid.
            // The external button, wheel and external display types get zero rows and columns, so
            // their button count is zero and every AddButtonImage call on them throws.
            switch (displayType)
            {
                case Zalbevan2DeviceDisplayType.Left:
                case Zalbevan2DeviceDisplayType.Right:
                    _rowCount = 3;
                    _columnCount = 1;
                    _buttonWidth = 72;
                    _buttonHeight = 174;
                    break;

                case Zalbevan2DeviceDisplayType.Center:
                    _rowCount = 3;
                    _columnCount = 4;
                    _buttonWidth = 174;
                    _buttonHeight = 174;
                    break;

                case Zalbevan2DeviceDisplayType.Top:
                case Zalbevan2DeviceDisplayType.Bottom:
                    _rowCount = 3;
                    _columnCount = 19;
                    _buttonWidth = 174;
                    _buttonHeight = 174;
                    break;

                case Zalbevan2DeviceDisplayType.ExternalTouchButton:
                case Zalbevan2DeviceDisplayType.Wheel:
                case Zalbevan2DeviceDisplayType.ExternalDisplay:
                    _rowCount = 0;
                    _columnCount = 0;
                    _buttonWidth = 85;
                    _buttonHeight = 85;
                    break;

                default:
                    throw displayType.GetUnknownDisplayTypeException();
            }

            // This runs after the switch, so it replaces the cell size of every display type but
            // keeps that type's row and column counts.
            if (deviceType.IsZalbevan60())
            {
                _buttonWidth = 197;
                _buttonHeight = 197;
            }

            _buttonCount = _rowCount * _columnCount;

            // GetX and GetY index these arrays directly, so an index outside zero to ButtonCount
            // minus one throws there.
            _imageX = new Int32[_buttonCount];
            _imageY = new Int32[_buttonCount];

            CalculateButtonCoordinates();
        }

        // Public Methods

        public Int32 GetX(Int32 imageIndex) => _imageX[imageIndex];

        public Int32 GetY(Int32 imageIndex) => _imageY[imageIndex];

        public void AddButtonImage(Int32 imageIndex, BitmapImage buttonImage)
        {
            if (imageIndex < 0 || imageIndex >= _buttonCount)
            {
                throw new ArgumentException($"{nameof(imageIndex)} {imageIndex} is invalid", nameof(imageIndex));
            }

            // With no image info the button is left undrawn and no error is raised.
            var imageInfo = buttonImage.GetImageInfo();
            if (imageInfo is null)
            {
                return;
            }

            // Only images wider or taller than the cell are resized, and smaller ones keep their
            // size. The info is read again because the centering below uses the new size.
            if (imageInfo.Width > _buttonWidth || imageInfo.Height > _buttonHeight)
            {
                buttonImage.Resize(_buttonWidth, _buttonHeight);
                imageInfo = buttonImage.GetImageInfo();
            }

            // In a 174-pixel cell a 100-pixel-wide image gets the offset (174 - 100) / 2 = 37.
            // Integer division floors odd gaps, so a 101-pixel image gets 36.
            var x = GetX(imageIndex) + (_buttonWidth - imageInfo.Width) / 2;
            var y = GetY(imageIndex) + (_buttonHeight - imageInfo.Height) / 2;

            DrawImage(buttonImage, x, y);
        }
    }
}

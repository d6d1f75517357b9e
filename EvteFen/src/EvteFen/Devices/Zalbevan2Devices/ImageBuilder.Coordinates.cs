namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public partial class ImageBuilder
    {
        /// <summary>
        /// Places the buttons row by row (index = row * columns + column), spread evenly over the
        /// display with equal gaps around them.
        /// </summary>
        private void CalculateButtonCoordinates()
        {
            if (_buttonCount == 0)
            {
                return;
            }

            var horizontalGap = (this.Width - _columnCount * _buttonWidth) / (_columnCount + 1);
            var verticalGap = (this.Height - _rowCount * _buttonHeight) / (_rowCount + 1);

            for (var row = 0; row < _rowCount; row++)
            {
                for (var column = 0; column < _columnCount; column++)
                {
                    var index = row * _columnCount + column;
                    _imageX[index] = horizontalGap + column * (_buttonWidth + horizontalGap);
                    _imageY[index] = verticalGap + row * (_buttonHeight + verticalGap);
                }
            }
        }
    }
}

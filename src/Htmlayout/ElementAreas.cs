namespace Htmlayout
{
    //____ area relation ___
    public enum ElementAreas : int
    {
        /// <summary>
        /// Low nibble selects the coordinate base and bits 0x10 to 0x60 select the box type; one of
        /// each is ORed together, e.g. ROOT_RELATIVE | BORDER_BOX = 0x21.
        /// </summary>
        ROOT_RELATIVE = 0x01,// - or this flag to getargets above to get window relative coordinates.
        SELF_RELATIVE = 0x02,	// - or to get element own window (if it is a window) relative coordinates.If not set returns container window coordinates.
        CONTAINER_RELATIVE = 0x03,	        // - position inside immediate container.
        VIEW_RELATIVE = 0x04,	            // - relative to view - the OS window Htmlayout is attached to.
        // ____ area type ____
        CONTENT_BOX = 0x00,	//content (inner) box
        PADDING_BOX = 0x10,	//+ paddings
        BORDER_BOX = 0x20,	//+ border
        MARGIN_BOX = 0x30,	//+ margins
        BACK_IMAGE_AREA = 0x40,	//location of background image (location of the origin attribute)
        FORE_IMAGE_AREA = 0x50,	//location of foreground image (location of the origin attribute)
        SCROLLABLE_AREA = 0x60,	//scroll_area - scrollable area in content box
    };

}

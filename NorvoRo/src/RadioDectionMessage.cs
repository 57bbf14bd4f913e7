/*
 * Parses one comma-separated line from a locator into depth, frequency, current, signal and
 * position fields. The column positions are chosen by the tag in the first field ($RD, F03 or
 * $F03, $PCM) and, for $RD and $PCM, by the message kind in the second field. A parsed reading
 * sets type to "point" and state to 1, while a line that matches no layout, or has too few columns
 * for one, leaves type as "?". The second constructor builds a "status" message that carries an
 * error text and a state instead of a reading.
 */
using System;

namespace NorvoRo
{
    /// <summary>
    /// Fields stay at their defaults when the packet lacks them. Most values stay as text; only
    /// coordinates, dilution and accuracy values are numbers.
    /// </summary>
    public class RadioDectionMessage
    {
        public string type;
        public string errorMessage;
        public int state;
        public string depth;
        public string depthUnits;
        public string frequency;
        public string current;  // with units
        public string signalStrength;
        public string gpsFix;
        public double lat;
        public double lon;
        public double hdop;
        public double vdop;
        public double pdop;
        public string posSrcType;  // "NA" | "GPS" | "Galileo" | "Glonass" | "Beidou" | "Combined" | "Others"
        public string age;   // "0-1 sec"|"1-2 sec"|"2-5 sec"|"5-10 sec"|"10-15 sec"|"15-20 sec"|"20-30 sec"|"30-45 sec"|"45-60 sec"|"60-90 sec"|"90-120 sec"|">120 sec"
        public double hac;   // horiz accuracy meters
        public double vac;   // vert accuracy meters
        public string fixTime;
        public bool hasPcmFields = false;
        public string logId;
        public string ffSignal;
        public string ff4HzPhase;
        public string current4Hz;
        public string phase4Hz;
        public string rawPacket;
        public bool useLocatorLatLon = false;  // set for $RD82SG packets

        /// <summary>
        /// Every value is taken by column position after splitting on commas, so each layout below
        /// depends on exact column counts.
        /// </summary>
        public RadioDectionMessage( string packet )
        {
            // A null packet also leaves rawPacket null.
            if (packet == null) { type = "?"; return; }

            // Carriage returns, line feeds and spaces are trimmed from both ends before the raw
            // copy is kept.
            packet = packet.Trim("\r\n ".ToCharArray());
            rawPacket = packet;

            string[] parts = packet.Split( ",".ToCharArray() );
            bool isLocatorSG = false;

            // Fewer than three columns cannot hold any layout.
            if (parts.Length < 3) { type = "?"; return; }

            if (parts[0].StartsWith("$RD"))
            {
                // The $RD82SG tag also enables the two packed accuracy words below.
                if (parts[0].StartsWith("$RD82SG"))
                {
                    isLocatorSG = true;
                    useLocatorLatLon = true;
                }

                // state is set to 1 for any $RD tag, even when the kind is unknown and type ends
                // as "?".
                state = 1;
                // Kind 1 needs at least 14 columns, and its units are fixed to metres and amps.
                if (parts[1] == "1" && (parts.Length >= 14))
                {
                    depth = parts[8];
                    depthUnits = "m";
                    frequency = parts[5];
                    current = parts[10] + " Amps";
                    signalStrength = parts[12];

                    // The packed words need at least 19 columns.
                    if (isLocatorSG && parts.Length>18)
                    {
                        uint hacVact;
                        if (uint.TryParse( parts[16], out hacVact))
                        {
                            // POSSITIONING SOURCE, HAC AND VAC
                            uint posSrcNum = hacVact & 0x0F;
                            // Source codes above 6 are kept as their number.
                            switch (posSrcNum)
                            {
                                case 0: posSrcType = "NA"; break;
                                case 1: posSrcType = "GPS"; break;
                                case 2: posSrcType = "Galileo"; break;
                                case 3: posSrcType = "Glonass"; break;
                                case 4: posSrcType = "Beidou"; break;
                                case 5: posSrcType = "Combined"; break;
                                case 6: posSrcType = "Others"; break;
                                default: posSrcType = posSrcNum.ToString(); break;
                            }

                            // Bits 4-17 hold the horizontal accuracy and bits 18-31 the vertical,
                            // both in hundredths. For example, 65538401 gives source 1 ("GPS"),
                            // hac 150, which becomes 1.5, and vac 250, which becomes 2.5.
                            uint value = hacVact >> 4;
                            value &= 0x3FFF;
                            hac = value / 100.0;

                            value = hacVact >> 18;
                            value &= 0x3FFF;
                            vac = value / 100.0;
                        }

                        // The fix time is copied even when the accuracy word fails to parse.
                        fixTime = parts[17];

                        if (uint.TryParse(parts[18], out hacVact))
                        {
                            // AGE OF HORIZAONATAL LOCATION/DOPS
                            uint ageCode = (hacVact & 0xff);
                            // The low 8 bits are the age code. Code 0 and codes above 11 all read
                            // as ">120 sec".
                            switch (ageCode)
                            {
                            case 1: age = "0-1 sec"; break;
                            case 2: age = "1-2 sec"; break;
                            case 3: age = "2-5 sec"; break;
                            case 4: age = "5-10 sec"; break;
                            case 5: age = "10-15 sec"; break;
                            case 6: age = "15-20 sec"; break;
                            case 7: age = "20-30 sec"; break;
                            case 8: age = "30-45 sec"; break;
                            case 9: age = "45-60 sec"; break;
                            case 10: age = "60-90 sec"; break;
                            case 11: age = "90-120 sec"; break;
                            default: age = ">120 sec"; break;
                            }

                            // Bits 8-19 hold pdop and bits 20-31 vdop, both in hundredths. For
                            // example, 209745923 gives age code 3 ("2-5 sec"), pdop 120, which
                            // becomes 1.2, and vdop 200, which becomes 2.0.
                            uint value = hacVact >> 8;
                            value &= 0xFFF;
                            pdop = value / 100.00;

                            value = hacVact >> 20;
                            value &= 0xFFF;
                            vdop = value / 100.00;
                        }
                    }
                    // GPS LAT/LON (notimetag)
                    if (parts.Length > 32)
                    {
                        // Column 31 is skipped; hdop comes from column 32.
                        lat = Tools.atof(parts[28]);
                        lon = Tools.atof(parts[29]);
                        gpsFix = parts[30];
                        hdop = Tools.atof(parts[32]);
                    }

                    type = "point";
                }
                else if (parts[1] == "2" && parts.Length > 14)
                {
                    // Kind 2 carries its own units: depth units in column 11 and current units in
                    // column 13, which are appended after the current value.
                    depth = parts[12];
                    depthUnits = parts[11];
                    frequency = parts[6];
                    current = parts[14] + " " + parts[13];
                    signalStrength = parts[8];

                    if (parts.Length > 37)
                    {
                        // Position needs more than 37 columns; column 36 is skipped.
                        lat = Tools.atof(parts[33]);
                        lon = Tools.atof(parts[34]);
                        gpsFix = parts[35];
                        hdop = Tools.atof(parts[37]);
                    }
                    type = "point";
                }
                else
                {
                    type = "?";
                }
            }
            else if ((parts[0]=="F03" || parts[0] == "$F03") && parts.Length > 11)
            {
                // F03 lines carry no signal strength or position.
                frequency = parts[3];
                depth = parts[9];
                depthUnits = parts[8];
                current = parts[11] + " " + parts[10];
                type = "point";
                state = 1;
            }
            else if (parts[0].StartsWith("$PCM") && parts.Length >= 14)
            {
                state = 1;
                // $PCM needs 14 columns to get this far, but kind 2 then needs 18. A shorter line
                // ends as "?" with state still set to 1.
                if (parts[1] == "2" && parts.Length > 17)
                {
                    hasPcmFields = true;
                    depth = parts[12];
                    depthUnits = parts[11];
                    frequency = parts[6];
                    current = parts[14] + " " + parts[13];
                    signalStrength = parts[8];
                    ffSignal = parts[17];

                    if (parts.Length > 23)
                    {
                        // The 4 Hz current and phase need more than 23 columns.
                        current4Hz = parts[21];
                        phase4Hz = parts[22];
                    }

                    if (parts.Length > 33)
                    {
                        // Here lat and lon (columns 29 and 30) come before the fix column (31),
                        // and column 32 is skipped.
                        gpsFix = parts[31];
                        lat = Tools.atof(parts[29]);
                        lon = Tools.atof(parts[30]);
                        hdop = Tools.atof(parts[33]);
                    }
                    type = "point";
                }
                else if (parts[1] == "1" && parts.Length > 12)
                {
                    hasPcmFields = true;
                    // Kind 1 uses the same columns as $RD kind 1 and adds logId, ffSignal and
                    // ff4HzPhase from columns 6, 9 and 11.
                    depth = parts[8];
                    depthUnits = "m";
                    frequency = parts[5];
                    current = parts[10] + " Amps";
                    signalStrength = parts[12];
                    logId = parts[6];
                    ffSignal = parts[9];
                    ff4HzPhase = parts[11];

                    if ( parts.Length>18 )
                    {
                        current4Hz = parts[16];
                        phase4Hz = parts[17];
                    }

                    // Position is taken from columns 24 to 28 when there are more than 28 columns;
                    // column 27 is skipped.
                    if (parts.Length > 28)
                    {
                        lat = Tools.atof(parts[24]);
                        lon = Tools.atof(parts[25]);
                        gpsFix = parts[26];
                        hdop = Tools.atof(parts[28]);
                    }
                    type = "point";
                }
                else
                {
                    type = "?";
                }
            }
            else
            {
                type = "?";
            }
        }

        public RadioDectionMessage( string error, int State )
        {
            // The state is passed through unchanged, and no parsing takes place.
            type = "status";
            errorMessage = error;
            state = State;
        }
    }
}

/*
 * Converts an XML annotation description for one referenced slide image into a DICOM
 * structured-report content tree, then writes that tree out. CreateAnnotations first calls
 * CreateDocument to build a fresh skeleton. It then reads the pixel resolutions and hands each
 * annotation element to one of the public Add methods. Those methods share AddGraph for the common
 * child items and AddColourIfMissing for a palette of colours that items reference by position.
 * The resolution fields, m_Colours and m_Annotations are shared state, so the Add methods need
 * CreateDocument to have run and use whatever resolutions were last read. Write merges the
 * finished tree into the data set, so it belongs after CreateAnnotations.
 */
using _fenlaVik.Values;
using _fenlaVik.VRs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;

namespace _fenlaVik
{
    /// <summary>
    /// Holds the report tree while it is built. m_Document is the root item. m_Content, m_Colours
    /// and m_Annotations are the lists given to the containers created in CreateDocument, and later
    /// items are appended to these same lists.
    /// </summary>
    public class AnnotationDocument : ExtensibleSR
    {
        private CompositeInstance m_ReferencedImageInstance;
        private IDictionary<Keyword, object> m_Document;
        private IList<IDictionary<Keyword, object>> m_Content;
        /// <summary>
        /// Palette list: two code items come first, then one R, G, B triplet per distinct colour,
        /// which colour references point at by 1-based position.
        /// </summary>
        private IList<IDictionary<Keyword, object>> m_Colours;
        private IList<IDictionary<Keyword, object>> m_Annotations;

        /// <summary>
        /// Micrometres per pixel, read from the destination element; every length, area and
        /// diameter in the Add methods is scaled by these, and they stay 0 until CreateAnnotations
        /// has read them.
        /// </summary>
        private double m_XResolutionInMicrometer;
        private double m_YResolutionInMicrometer;

        /// <summary>
        /// Template for a by-reference path to a palette entry; AddGraph replaces the last element
        /// per colour. The 3 matches the colour container being the third item CreateDocument adds
        /// to m_Content.
        /// </summary>
        private readonly uint[] c_ColorBranchContentItemID = { 1, 3, 0 };

        /// <summary>
        /// Only stores the image instance; the report tree is not built until CreateAnnotations
        /// runs, so Write and the Add methods must not come first.
        /// </summary>
        public AnnotationDocument(CompositeInstance ReferencedImageInstance) : base(ReferencedImageInstance)
        {
            this.m_ReferencedImageInstance = ReferencedImageInstance;
        }

        /// <summary>
        /// Returns false when the annotations element is empty, with the skeleton already built,
        /// and true once every annotation element has been visited. Types other than flag, polygon,
        /// measurement and circle, and polygons with fewer than three vertices, are skipped without
        /// error. A malformed number in any parsed attribute throws from the Parse call.
        /// </summary>
        public bool CreateAnnotations(byte[] UniversalAnnotationDescription)
        {
            // Rebuilds the whole tree and resets the palette and annotation lists, so a second
            // call discards annotations added by an earlier one.
            CreateDocument(m_ReferencedImageInstance);

            var Reader = XmlReader.Create(new MemoryStream(UniversalAnnotationDescription));
            Reader.ReadToDescendant("source");
            Reader.MoveToAttribute("zoom_level");
            // Only native zoom level 0 coordinates are accepted; any other level throws before the
            // resolutions are read.
            if(Int32.Parse(Reader.Value) != 0)
            {
                throw new InvalidOperationException("The native zoom level coordinates are needed!");
            }
            // Moves back from the attribute to the element, so the sibling search starts from
            // source itself.
            Reader.MoveToElement();
            Reader.ReadToNextSibling("destination");
            Reader.MoveToAttribute("micrometer_per_pixel_x");
            // Invariant culture keeps '.' as the decimal separator whatever the machine's locale
            // is.
            m_XResolutionInMicrometer = Double.Parse(Reader.Value, CultureInfo.InvariantCulture);
            Reader.MoveToAttribute("micrometer_per_pixel_y");
            m_YResolutionInMicrometer = Double.Parse(Reader.Value, CultureInfo.InvariantCulture);
            Reader.MoveToElement();
            // The annotations element is searched for inside destination, not beside it.
            Reader.ReadToDescendant("annotations");
            // An empty annotations element has no children to descend into, so the method stops
            // here with a skeleton and no annotations.
            if(Reader.IsEmptyElement)
            {
                return false;
            }
            Reader.ReadToDescendant("annotation");
            do
            {
                // Reads every attribute of the annotation in turn; unknown attributes are ignored,
                // and a missing one keeps its default of null or 0.
                Reader.MoveToFirstAttribute();
                String Name = null;
                UInt32 Color = 0;
                String Type = null;
                String Guid = null;
                String Description = null;
                UInt32 TextColour = 0;
                UInt32 Direction = 0;
                Int32 X = 0;
                Int32 Y = 0;
                UInt32 Radius = 0;
                UInt32 AdditionalRadius = 0;
                do
                {
                    switch(Reader.Name)
                    {
                        case "name":
                            Name = Reader.Value;
                            break;
                        case "color_bgr":
                            // The colour is hex in blue-green-red order, so FF0000 is blue;
                            // ColorTranslator.FromWin32 below reads the low byte as red, so the
                            // two orders agree.
                            Color = UInt32.Parse(Reader.Value, NumberStyles.AllowHexSpecifier);
                            break;
                        case "type":
                            Type = Reader.Value;
                            break;
                        case "guid":
                            Guid = Reader.Value;
                            break;
                        case "description":
                            Description = Reader.Value;
                            break;
                        case "text_color_bgr":
                            TextColour = UInt32.Parse(Reader.Value, NumberStyles.AllowHexSpecifier);
                            break;
                        case "direction":
                            // Direction is an index that is turned into an angle for flags below,
                            // not an angle itself.
                            Direction= UInt32.Parse(Reader.Value);
                            break;
                        case "x":
                            X = Int32.Parse(Reader.Value);
                            break;
                        case "y":
                            Y = Int32.Parse(Reader.Value);
                            break;
                        case "r":
                            Radius = UInt32.Parse(Reader.Value);
                            break;
                        case "r_outer":
                            AdditionalRadius = UInt32.Parse(Reader.Value);
                            break;
                    }
                } while(Reader.MoveToNextAttribute());
                // Back on the element, ReadToDescendant searches its children, and the outer
                // ReadToNextSibling can later move on to the next annotation.
                Reader.MoveToElement();
                // Point is a struct, so AddLast stores a copy and reusing the variable is fine. A
                // <p> element with a missing x or y keeps the previous point's value for it. An
                // annotation without <p>, such as a circle given by its attributes, has no vertices.
                Point PointComponent = new Point();
                LinkedList<Point> Vertices = new LinkedList<Point>();
                // When no p child exists, the do-while is skipped and Vertices stays empty.
                if(Reader.ReadToDescendant("p"))
                do
                {
                    Reader.MoveToFirstAttribute();
                    do
                    {
                        switch(Reader.Name)
                        {
                            case "x":
                                // Each vertex coordinate is stored one higher than written, so x=0
                                // y=9 becomes (1,10); the annotation's own x and y attributes are
                                // not shifted.
                                PointComponent.X = Int32.Parse(Reader.Value) + 1;
                                break;
                            case "y":
                                PointComponent.Y = Int32.Parse(Reader.Value) + 1;
                                break;
                        }
                    } while(Reader.MoveToNextAttribute());
                    Vertices.AddLast(PointComponent);
                } while(Reader.ReadToNextSibling("p"));
                //At this point we are able to create the corresponding SR structure for the particular type of annotation and for each Type we 
                //need a  probably different method to fill out the parameters!
                if(Type == "flag")
                {
                    // A Direction of 0 or missing maps to 315 degrees; 1 to 4 give 45, 135, 225
                    // and 315, each step adding 90.
                    UInt32 Angle = 315;
                    if(Direction != 0)
                    {
                        Angle = 45 + (Direction - 1) * 90;
                    }
                    // The flag's position is the last p vertex read, shifted by +1, or (0,0) when
                    // it has none; the flag's x and y attributes are not used.
                    AddPointofInterest(true, Guid, PointComponent.X, PointComponent.Y, ColorTranslator.FromWin32((Int32)Color), Name, ColorTranslator.FromWin32((Int32)TextColour), Angle, Description);
                }
                else if(Type == "polygon" && Vertices.Count >= 3)
                {
                    // A repeated first vertex marks the polygon as closed, and ToFlatCoords then
                    // drops the repeated last vertex, so four points A, B, C, A become the
                    // triangle A, B, C.
                    if(Vertices.First.Value == Vertices.Last.Value)
                    {
                        AddClosedPolygon(true, Guid, ToFlatCoords(Vertices, true), ColorTranslator.FromWin32((Int32)Color), Name, ColorTranslator.FromWin32((Int32)TextColour), Description);
                    }
                    else
                    {
                        AddOpenPolygon(true, Guid, ToFlatCoords(Vertices), ColorTranslator.FromWin32((Int32)Color), Name, ColorTranslator.FromWin32((Int32)TextColour), Description);
                    }
                }
                else if(Type == "measurement")
                {
                    // AddLinearMeasurement throws unless exactly two vertices were read, because
                    // it needs four floats.
                    AddLinearMeasurement(true, Guid, ToFlatCoords(Vertices), ColorTranslator.FromWin32((Int32)Color), Name, ColorTranslator.FromWin32((Int32)TextColour), Description);
                }
                else if(Type == "circle")
                {
                    // r and r_outer are radii, and the shifts double them into the inner and outer
                    // diameters, so r=10 and r_outer=25 give 20 and 50. The centre is the x and y
                    // attributes without the +1 shift.
                    AddTMAMarker(true, Guid, X, Y, AdditionalRadius << 1, Radius << 1, ColorTranslator.FromWin32((Int32)Color), Name, ColorTranslator.FromWin32((Int32)TextColour), Description);
                }
             } while(Reader.ReadToNextSibling("annotation"));
            return true;
        }

        /// <summary>
        /// Flattens vertices into x,y pairs. With IsImplicitlyClosed, the array has room for every
        /// vertex but the last.
        /// </summary>
        private float[] ToFlatCoords(LinkedList<Point> Vertices, bool IsImplicitlyClosed = false)
        {
            int FlatCoordsLength = IsImplicitlyClosed ? (Vertices.Count - 1) << 1 : Vertices.Count << 1;
            // With no vertices the array still gets one zero element instead of being empty.
            FlatCoordsLength = FlatCoordsLength == 0 ? 1 :  FlatCoordsLength;
            float[] FlatCoords = new float[FlatCoordsLength];
            int Counter = -1;
            foreach (Point P in Vertices)
            {
                FlatCoords[++Counter] = P.X;
                FlatCoords[++Counter] = P.Y;
                // Stops once the array is full, which in the implicitly closed case leaves out the
                // final vertex.
                if (Counter == FlatCoordsLength - 1)
                {
                    break;
                }
            }
            return FlatCoords;
        }

        public bool Write(ITarget Target)
        {
            Init();
            // m_Document is only set by CreateDocument, so Write must follow CreateAnnotations.
            DicomAttributes.MergeAttrsTo(DataSet, DataSet, this.m_Document);
            Target.Write(DataSet, -4, TypeHelper.WSIUsableTransferSyntaxesTable[WSITransferSyntaxes.JPEG2000], "", 0, "", -1, "", false);
            // The method reports true whenever Target.Write returns; failures can only surface as
            // exceptions.
            return true;
        }

        /// <summary>
        /// Adds a coded point item to m_Annotations whose children come from AddGraph with a
        /// single-point POINT graphic. Direction is then attached as a degree-valued NUM property
        /// among the shape container's items, beside the colour reference and the graphic. Unlike
        /// the other Add methods, no measured value is computed.
        /// </summary>
        public void AddPointofInterest(bool IsVisible, String Guid, Int32 X, Int32 Y, Color LineColor, String Description, Color TextColor, UInt32 Direction, String Note = null)
        {
            CodeSequence PointofInterestTitle = ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.ReferencePoint];
            CodeSequence PointofInterest = ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.Center];

            //Content array which belongs to Annotation #X!
            IList<IDictionary<Keyword, object>> AnnotationContent = new List<IDictionary<Keyword, object>>();
            IDictionary<Keyword, object> AnnotationItem = ContentItemMacro<CodeSequence>.CreateDataset(
                                                new ContentCodeSequence(PointofInterestTitle, ValueTypes.CODE),
                                                PointofInterest,
                                                RelationshipTypes.CONTAINS,
                                                AnnotationContent);
            // Added before its children exist; AddGraph fills AnnotationContent afterwards.
            this.m_Annotations.Add(AnnotationItem);

            //Store the annotation data
            Single[] FlatCoords = { X, Y };
            IList<IDictionary<Keyword, object>> Graphic = AddGraph(AnnotationContent, IsVisible, Guid, FlatCoords, GraphicTypes.POINT, LineColor, Description, TextColor, Note);

            //https://groups.google.com/g/dicom-assembly/c/Tld4mhE4tsY/m/Cnnfip3PAwAJ?pli=1
            IDictionary<Keyword, object> Angle = ContentItemMacro<double>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.Markerplacement], ValueTypes.NUM),
                                                Direction,
                                                MeasurementUnits.deg,
                                                RelationshipTypes.HASPROPERTIES);
            // Graphic is the shape container's item list returned by AddGraph, so the angle sits
            // next to the point graphic.
            Graphic.Add(Angle);
        }

        /// <summary>
        /// FlatCoords holds each vertex once, without repeating the first. The area uses the
        /// shoelace formula, and the perimeter adds the closing edge from the last vertex to the
        /// first. For example, the square (0,0),(10,0),(10,10),(0,10) at 1 µm per pixel gives 100
        /// µm² and 40 µm.
        /// </summary>
        public void AddClosedPolygon(bool IsVisible, String Guid, float[] FlatCoords, Color LineColor, String Description, Color TextColor, String Note = null)
        {
            CodeSequence AreaTitle = ContentMapping.OtherSRTControlledTerminologyTable[OtherSNOMEDs.Area];

            //Content array which belogns to Annotation #X!
            IList<IDictionary<Keyword, object>> AnnotationContent = new List<IDictionary<Keyword, object>>();
            IDictionary<Keyword, object> AnnotationItem = ContentItemMacro<double>.CreateDataset(
                                                new ContentCodeSequence(AreaTitle,ValueTypes.NUM),
                                                CalcPolygonArea(FlatCoords),
                                                MeasurementUnits.um2,
                                                RelationshipTypes.CONTAINS,
                                                ContinuitiesofContent.Undefined,
                                                AnnotationContent);
            this.m_Annotations.Add(AnnotationItem);

            IDictionary<Keyword, object> Perimeter = ContentItemMacro<double>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.OtherSRTControlledTerminologyTable[OtherSNOMEDs.Perimeter], ValueTypes.NUM),
                                                CalcPolygonPerimeter(FlatCoords, true),
                                                MeasurementUnits.um,
                                                RelationshipTypes.HASPROPERTIES);
            // The perimeter goes in through AddGraph, so it is placed among the annotation's
            // properties, just before the shape container.
            AddGraph(AnnotationContent, IsVisible, Guid, FlatCoords, GraphicTypes.POLYLINE, LineColor, Description, TextColor, Note, Perimeter);
        }

        /// <summary>
        /// Expects the two endpoints of the major axis followed by the two of the minor axis. The
        /// area is π·a·b, and the perimeter uses Ramanujan's approximation. For example, axes of 20
        /// and 10 pixels at 1 µm per pixel give a=10 and b=5, and an area of 50π ≈ 157 µm².
        /// </summary>
        public void AddEllipse(bool IsVisible, string Guid, float[] FlatCoords, Color LineColor, string Description, Color TextColor, string Note = null)
        {
            // Exactly eight floats are needed, because the axis lengths are cut out of fixed
            // ranges 0..4 and 4..8.
            if (FlatCoords.Length != 8)
            {
                throw new InvalidOperationException("An ellipse has to be defined by the endpoints of its major and minor axes!");
            }

            CodeSequence EllipseArea = ContentMapping.OtherSRTControlledTerminologyTable[OtherSNOMEDs.Area];
            // The semi-axes are half the scaled lengths of the major and minor axes.
            double SemiMajorAxis = CalcPolygonPerimeter(FlatCoords[0..4]) / 2;
            double SemiMinorAxis = CalcPolygonPerimeter(FlatCoords[4..8]) / 2;

            //Content array which belogns to Annotation #X!
            IList<IDictionary<Keyword, object>> AnnotationContent = new List<IDictionary<Keyword, object>>();
            IDictionary<Keyword, object> AnnotationItem = ContentItemMacro<double>.CreateDataset(
                                                new ContentCodeSequence(EllipseArea, ValueTypes.NUM),
                                                Math.PI * SemiMajorAxis * SemiMinorAxis,
                                                MeasurementUnits.um2,
                                                RelationshipTypes.CONTAINS,
                                                ContinuitiesofContent.Undefined,
                                                AnnotationContent);
            this.m_Annotations.Add(AnnotationItem);

            IDictionary<Keyword, object> Perimeter = ContentItemMacro<double>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.OtherSRTControlledTerminologyTable[OtherSNOMEDs.Perimeter], ValueTypes.NUM),
                                                CalcEllipsePerimeter(SemiMajorAxis, SemiMinorAxis),
                                                MeasurementUnits.um,
                                                RelationshipTypes.HASPROPERTIES);
            AddGraph(AnnotationContent, IsVisible, Guid, FlatCoords, GraphicTypes.ELLIPSE, LineColor, Description, TextColor, Note, Perimeter);
        }

        /// <summary>
        /// Diameter is in pixels, and the area and perimeter come from the two scaled radii. For
        /// example, a diameter of 20 at 0.5 µm per pixel gives radii of 5, an area of 25π ≈ 78.5
        /// µm² and a perimeter of 10π ≈ 31.4 µm.
        /// </summary>
        public void AddCircle(bool IsVisible, string Guid, Int32 CenterX, Int32 CenterY, uint Diameter, Color LineColor, string Description, Color TextColor, string Note = null)
        {
            CodeSequence CircleArea = ContentMapping.OtherSRTControlledTerminologyTable[OtherSNOMEDs.Area];
            // Each radius is scaled by its own resolution, so with non-square pixels the circle is
            // an ellipse in micrometres.
            double RadiusX = Diameter * this.m_XResolutionInMicrometer / 2;
            double RadiusY = Diameter * this.m_YResolutionInMicrometer / 2;

            //Content array which belogns to Annotation #X!
            IList<IDictionary<Keyword, object>> AnnotationContent = new List<IDictionary<Keyword, object>>();
            IDictionary<Keyword, object> AnnotationItem = ContentItemMacro<double>.CreateDataset(
                                                new ContentCodeSequence(CircleArea, ValueTypes.NUM),
                                                Math.PI * RadiusX * RadiusY,
                                                MeasurementUnits.um2,
                                                RelationshipTypes.CONTAINS,
                                                ContinuitiesofContent.Undefined,
                                                AnnotationContent);
            this.m_Annotations.Add(AnnotationItem);

            IDictionary<Keyword, object> Perimeter = ContentItemMacro<double>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.OtherSRTControlledTerminologyTable[OtherSNOMEDs.Perimeter], ValueTypes.NUM),
                                                CalcEllipsePerimeter(RadiusX, RadiusY),
                                                MeasurementUnits.um,
                                                RelationshipTypes.HASPROPERTIES);

            //Store the annotation data
            Single[] FlatCoords = { CenterX, CenterY, CenterX + (Diameter >> 1), CenterY };
            // The graphic is the centre plus one point half the diameter to the right, with
            // integer halving, so centre (100,50) and diameter 21 give (110,50).
            AddGraph(AnnotationContent, IsVisible, Guid, FlatCoords, GraphicTypes.CIRCLE, LineColor, Description, TextColor, Note, Perimeter);
        }

        /// <summary>
        /// The length is the scaled distance between the two endpoints, so (0,0) to (3,4) at 1 µm
        /// per pixel gives 5 µm. It is stored as a MULTIPOINT graphic with no separate perimeter
        /// item.
        /// </summary>
        public void AddLinearMeasurement(bool IsVisible, String Guid, Single[] FlatCoords, Color LineColor, String Description, Color TextColor, String Note = null)
        {
            if (FlatCoords.Length != 4)
            {
                throw new InvalidOperationException("A Linear Measurement has to be defined by the endpoints of it!");
            }
            CodeSequence LengthTitle = ContentMapping.OtherSRTControlledTerminologyTable[OtherSNOMEDs.Length];

            //Content array which belogns to Annotation #X!
            IList<IDictionary<Keyword, object>> AnnotationContent = new List<IDictionary<Keyword, object>>();
            IDictionary<Keyword, object> AnnotationItem = ContentItemMacro<double>.CreateDataset(
                                                new ContentCodeSequence(LengthTitle, ValueTypes.NUM),
                                                CalcPolygonPerimeter(FlatCoords),
                                                MeasurementUnits.um,
                                                RelationshipTypes.CONTAINS,
                                                ContinuitiesofContent.Undefined,
                                                AnnotationContent);
            this.m_Annotations.Add(AnnotationItem);
            AddGraph(AnnotationContent, IsVisible, Guid, FlatCoords, GraphicTypes.MULTIPOINT, LineColor, Description, TextColor, Note);
        }

        /// <summary>
        /// The path length sums the scaled edges between consecutive vertices, with no closing
        /// edge, so (0,0),(3,4),(3,10) at 1 µm per pixel gives 5 + 6 = 11 µm.
        /// </summary>
        public void AddOpenPolygon(bool IsVisible, string Guid, float[] FlatCoords, Color LineColor, string Description, Color TextColor, string Note = null)
        {
            CodeSequence PathLength = ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.Pathlength];

            //Content array which belogns to Annotation #X!
            IList<IDictionary<Keyword, object>> AnnotationContent = new List<IDictionary<Keyword, object>>();
            IDictionary<Keyword, object> AnnotationItem = ContentItemMacro<double>.CreateDataset(
                                                new ContentCodeSequence(PathLength, ValueTypes.NUM),
                                                CalcPolygonPerimeter(FlatCoords),
                                                MeasurementUnits.um,
                                                RelationshipTypes.CONTAINS,
                                                ContinuitiesofContent.Undefined,
                                                AnnotationContent);
            this.m_Annotations.Add(AnnotationItem);
            AddGraph(AnnotationContent, IsVisible, Guid, FlatCoords, GraphicTypes.MULTIPOINT, LineColor, Description, TextColor, Note);
        }

        /// <summary>
        /// Builds an outer-diameter item in m_Annotations whose shape container holds the outer
        /// circle from AddGraph. The inner diameter is nested as a property of that container, with
        /// the inner circle as its own SCOORD child. Both diameters are converted with the X
        /// resolution only and rounded to whole micrometres.
        /// </summary>
        public void AddTMAMarker(bool IsVisible, string Guid, Int32 CenterX, Int32 CenterY, UInt32 OuterDiameter, UInt32 InnerDiameter, Color LineColor, string Description, Color TextColor, string Note = null)
        {
            CodeSequence Diameter = ContentMapping.OtherSRTControlledTerminologyTable[OtherSNOMEDs.Diameter];

            //Content array which belogns to Annotation #X! (Outer diameter)
            IList<IDictionary<Keyword, object>> AnnotationContent = new List<IDictionary<Keyword, object>>();
            // For example, 50 pixels at 0.25 µm per pixel is 12.5, which rounds to 12 because
            // Math.Round rounds halves to even by default.
            double DiameterInMicrometer = Math.Round(OuterDiameter * this.m_XResolutionInMicrometer);
            IDictionary<Keyword, object> AnnotationItem = ContentItemMacro<double>.CreateDataset(
                                                new ContentCodeSequence(Diameter, ValueTypes.NUM),
                                                DiameterInMicrometer,
                                                MeasurementUnits.um,
                                                RelationshipTypes.CONTAINS,
                                                ContinuitiesofContent.Undefined,
                                                AnnotationContent);
            this.m_Annotations.Add(AnnotationItem);

            //Store the annotation data (Outer diameter)
            Single[] FlatCoords = { CenterX, CenterY, CenterX + (OuterDiameter >> 1), CenterY };
            IList<IDictionary<Keyword, object>> OuterDiameterGraph = AddGraph(AnnotationContent, IsVisible, Guid, FlatCoords, GraphicTypes.CIRCLE, LineColor, Description, TextColor, Note);

            //Content array which belogns to Annotation #X! (Inner diameter)
            IList<IDictionary<Keyword, object>> AnnotationItemContent = new List<IDictionary<Keyword, object>>();
            DiameterInMicrometer = Math.Round(InnerDiameter * this.m_XResolutionInMicrometer);
            AnnotationItem = ContentItemMacro<double>.CreateDataset(
                                                new ContentCodeSequence(Diameter, ValueTypes.NUM),
                                                DiameterInMicrometer,
                                                MeasurementUnits.um, RelationshipTypes.HASPROPERTIES, ContinuitiesofContent.Undefined, AnnotationItemContent);
            // The inner diameter is attached to the outer circle's shape items, not to
            // m_Annotations, so it is not a separate annotation.
            OuterDiameterGraph.Add(AnnotationItem);

            //Store the annotation data (Inner diameter)
            Single[] InnerFlatCoords = { CenterX, CenterY, CenterX + (InnerDiameter >> 1), CenterY };
            GraphicData Graphic = new GraphicData(InnerFlatCoords, GraphicTypes.CIRCLE);
            IDictionary<Keyword, object> InnerDiameterGraph;
            // Only the geometry is created for the inner circle; it carries no colour, text,
            // visibility or GUID of its own.
            InnerDiameterGraph = ContentItemMacro<GraphicData>.CreateDataset(
                                                new ContentCodeSequence(null, ValueTypes.SCOORD),
                                                Graphic,
                                                RelationshipTypes.INFERREDFROM);
            AnnotationItemContent.Add(InnerDiameterGraph);
        }

        /// <summary>
        /// Appends an annotation's shared children to AnnotationContent in a fixed order. They are
        /// a description text holding a reference to its text colour, an optional note, visibility,
        /// the GUID, an optional perimeter and the shape container. The shape container holds the
        /// line colour reference and the SCOORD graphic. Its item list is returned, so callers can
        /// add further properties next to the graphic.
        /// </summary>
        private IList<IDictionary<Keyword, object>> AddGraph(IList<IDictionary<Keyword, object>> AnnotationContent, bool IsVisible, String Guid, float[] FlatCoords, GraphicTypes Type, Color LineColor, String Description, Color TextColor, String Note = null, IDictionary<Keyword, object> Perimeter = null)
        {
            //Annotation Description
            CodeSequence AnnotationTitle = ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.ImpressionDescription];
            IList<IDictionary<Keyword, object>> AnnotationContentItems = new List<IDictionary<Keyword, object>>();
            IDictionary<Keyword, object> Content = ContentItemMacro<string>.CreateDataset(
                                                new ContentCodeSequence(AnnotationTitle, ValueTypes.TEXT),
                                                Description,
                                                RelationshipTypes.HASCONCEPTMOD,
                                                AnnotationContentItems);
            AnnotationContent.Add(Content);

            //Annotation Description`s text colour
            UInt32[] ColorBranch = new UInt32[c_ColorBranchContentItemID.Length];
            c_ColorBranchContentItemID.CopyTo(ColorBranch, 0);
            // Palette lookup happens here, so a new text colour is appended to m_Colours as a side
            // effect.
            ColorBranch[ColorBranch.Length - 1] = AddColourIfMissing(TextColor);
            IDictionary<Keyword, object> TextColorReference;
            TextColorReference = ContentItemMacro<UInt32[]>.CreateDataset(
                                                new ContentCodeSequence(null, ValueTypes.ByRef),
                                                ColorBranch,
                                                RelationshipTypes.HASPROPERTIES);
            AnnotationContentItems.Add(TextColorReference);

            //Optional annotation note, field and description are not the same!
            if (!String.IsNullOrEmpty(Note))
            {
                IDictionary<Keyword, object> Comment = ContentItemMacro<String>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.TypesofLogNotesTable[TypesofLogNotes.PhysicianNote], ValueTypes.TEXT),
                                                Note,
                                                RelationshipTypes.HASCONCEPTMOD);
                AnnotationContent.Add(Comment);
            }
            //Annotation Visibility
            CodeSequence VisibilityTitle = ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.Presenceofproperty];
            // Visibility is stored as a coded present or absent value rather than a flag.
            CodeSequence Visibility = IsVisible ? ContentMapping.SNOMEDPresentAbsentTable[SNOMEDPresentAbsent.Present] : ContentMapping.SNOMEDPresentAbsentTable[SNOMEDPresentAbsent.Absent];
            IDictionary<Keyword, object> VisibilityContent = ContentItemMacro<CodeSequence>.CreateDataset(
                                                new ContentCodeSequence(VisibilityTitle, ValueTypes.CODE),
                                                Visibility,
                                                RelationshipTypes.HASPROPERTIES);
            AnnotationContent.Add(VisibilityContent);

            //Annotation GUID
            IDictionary<Keyword, object> GuidReference = ContentItemMacro<String>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.Identifier], ValueTypes.TEXT),
                                                Guid,
                                                RelationshipTypes.HASPROPERTIES);
            AnnotationContent.Add(GuidReference);

            //Optional polygon calculus
            if(Perimeter != null)
            {
                AnnotationContent.Add(Perimeter);
            }

            //Annotation shape and position
            CodeSequence ShapeTitle = ContentMapping.OtherSRTControlledTerminologyTable[OtherSNOMEDs.Shape];
            IList<IDictionary<Keyword, object>> ShapeContentItems = new List<IDictionary<Keyword, object>>();
            IDictionary<Keyword, object> ShapeContent = ContentItemMacro<IList<IDictionary<Keyword, object>>>.CreateDataset(
                                                new ContentCodeSequence(ShapeTitle, ValueTypes.CONTAINER),
                                                ShapeContentItems,
                                                ContinuitiesofContent.SEPARATE,
                                                RelationshipTypes.INFERREDFROM);
            AnnotationContent.Add(ShapeContent);

            //Annotation graph`s colour
            UInt32[] ShapeColorBranch = new UInt32[c_ColorBranchContentItemID.Length];
            c_ColorBranchContentItemID.CopyTo(ShapeColorBranch, 0);
            // The line colour gets its own reference copy, even when it equals the text colour and
            // resolves to the same palette position.
            ShapeColorBranch[ShapeColorBranch.Length - 1] = AddColourIfMissing(LineColor);
            IDictionary<Keyword, object> EdgeColorReference;
            EdgeColorReference = ContentItemMacro<UInt32[]>.CreateDataset(
                                                new ContentCodeSequence(null, ValueTypes.ByRef),
                                                ShapeColorBranch,
                                                RelationshipTypes.HASPROPERTIES);
            ShapeContentItems.Add(EdgeColorReference);

            //Graphic items
            GraphicData Graphic = new GraphicData(FlatCoords, Type);
            IDictionary<Keyword, object> GraphicItem = ContentItemMacro<GraphicData>.CreateDataset(
                                                new ContentCodeSequence(null, ValueTypes.SCOORD),
                                                Graphic,
                                                RelationshipTypes.CONTAINS);
            ShapeContentItems.Add(GraphicItem);

            return ShapeContentItems;
        }

        /// <summary>
        /// Returns the 1-based position within m_Colours of the R item of the colour's triplet. It
        /// reuses an existing triplet with the same R, G and B, ignoring alpha, or appends a new
        /// one. For example, the first colour is stored at indices 2 to 4 and returns 3, a second,
        /// different colour returns 6, and asking for the first again returns 3.
        /// </summary>
        private UInt32 AddColourIfMissing(Color LineColor)
        {
            //R, G, B triplets are used next to each other
            for (int Id = 2; Id < this.m_Colours.Count; Id += 3)
            {
                // Each component is parsed back from the decimal string it was stored as.
                if (Byte.Parse((this.m_Colours[Id])[Keyword.NumericValue] as String) == LineColor.R &&
                    Byte.Parse((this.m_Colours[Id + 1])[Keyword.NumericValue] as String) == LineColor.G &&
                    Byte.Parse((this.m_Colours[Id + 2])[Keyword.NumericValue] as String) == LineColor.B)
                {
                    return (UInt32)Id + 1;
                }
            }
            IDictionary<Keyword, object> RComponent = ContentItemMacro<String>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.RGBRComponent], ValueTypes.NUM),
                                                LineColor.R.ToString(),
                                                MeasurementUnits.one,
                                                RelationshipTypes.CONTAINS);
            IDictionary<Keyword, object> GComponent = ContentItemMacro<String>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.RGBGComponent], ValueTypes.NUM),
                                                LineColor.G.ToString(),
                                                MeasurementUnits.one,
                                                RelationshipTypes.CONTAINS);
            IDictionary<Keyword, object> BComponent = ContentItemMacro<String>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.RGBBComponent], ValueTypes.NUM),
                                                LineColor.B.ToString(),
                                                MeasurementUnits.one,
                                                RelationshipTypes.CONTAINS);
            this.m_Colours.Add(RComponent);
            this.m_Colours.Add(GComponent);
            this.m_Colours.Add(BComponent);
            // After the three adds, the R item sits at index Count-3, which is position Count-2.
            return (UInt32)(this.m_Colours.Count - 2);
        }

        /// <summary>
        /// Builds a new root container and resets m_Content, m_Colours and m_Annotations. The root
        /// receives four children in order: a procedure code, the image reference, the colour
        /// container and the annotations container. The colour container's third place matches the
        /// 3 in the by-reference template, so changing this order changes what every colour
        /// reference points at.
        /// </summary>
        private void CreateDocument(CompositeInstance SourceInstance)
        {
            this.m_Content = new List<IDictionary<Keyword, object>>();
            CodeSequence PathologyTitle = ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.Pathology];
            this.m_Document = ContentItemMacro<IList<IDictionary<Keyword, object>>>.CreateDataset(
                                                new ContentCodeSequence(PathologyTitle, ValueTypes.CONTAINER),
                                                this.m_Content,
                                                ContinuitiesofContent.SEPARATE,
                                                RelationshipTypes.Undefined);

            //document flow
            CodeSequence ProcedureReported = ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.ProcedureDescription];
            CodeSequence ProcedureReportedCode = ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.ImagingMeasurements];
            IDictionary<Keyword, object> ProcedureReportedItem = ContentItemMacro<CodeSequence>.CreateDataset(
                                                new ContentCodeSequence(ProcedureReported, ValueTypes.CODE),
                                                ProcedureReportedCode,
                                                RelationshipTypes.HASCONCEPTMOD);
            this.m_Content.Add(ProcedureReportedItem);

            // The image reference uses the referenced instance's SOP class and instance UIDs.
            ImageReferenceMacro ImageReference = new ImageReferenceMacro(SourceInstance.SOPClassUID, SourceInstance.SOPInstanceUID);
            IDictionary<Keyword, object> ReferencedImageSequence = ContentItemMacro<ImageReferenceMacro>.CreateDataset(
                                                new ContentCodeSequence(null, ValueTypes.IMAGE),
                                                ImageReference,
                                                RelationshipTypes.CONTAINS);
            this.m_Content.Add(ReferencedImageSequence);

            //The ACQ context should be a part of the sequence (however, is not allowed by the specification)
            IDictionary<Keyword, object> AcquisitionContext = ContentItemMacro<String>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.ContainerTypesTable[ContainerTypes.Microscopeslide], ValueTypes.UIDREF),
                                                SourceInstance.SeriesUID,
                                                RelationshipTypes.HASACQCONTEXT);
            // The acquisition context, holding the series UID, is attached as a child of the image
            // reference item rather than at root level.
            ReferencedImageSequence.Add(Keyword.ContentSequence, new List<IDictionary<Keyword, object>> { AcquisitionContext });
            
            //Init color palette
            this.m_Colours = new List<IDictionary<Keyword, object>>();
            IDictionary<Keyword, object> Colours = ContentItemMacro<IList<IDictionary<Keyword, object>>>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.RGBRComponent], ValueTypes.CONTAINER),
                                                this.m_Colours,
                                                ContinuitiesofContent.SEPARATE,
                                                RelationshipTypes.CONTAINS);
            this.m_Content.Add(Colours);

            // GMark and BMark take indices 0 and 1 of the palette, which is why colour triplets
            // begin at index 2.
            CodeSequence GComponentCode = ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.RGBGComponent];
            IDictionary<Keyword, object> GMark = ContentItemMacro<CodeSequence>.CreateDataset(
                new ContentCodeSequence(GComponentCode, ValueTypes.CODE),
                GComponentCode,
                RelationshipTypes.HASCONCEPTMOD);
            this.m_Colours.Add(GMark);

            CodeSequence BComponentCode = ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.RGBBComponent];
            IDictionary<Keyword, object> BMark = ContentItemMacro<CodeSequence>.CreateDataset(
                new ContentCodeSequence(BComponentCode, ValueTypes.CODE),
                BComponentCode,
                RelationshipTypes.HASCONCEPTMOD);
            this.m_Colours.Add(BMark);
            //Init Annotation sequence
            this.m_Annotations = new List<IDictionary<Keyword, object>>();
            IDictionary <Keyword, object> Annotation = ContentItemMacro<IList<IDictionary<Keyword, object>>>.CreateDataset(
                                                new ContentCodeSequence(ContentMapping.OtherDICOMControlledTerminologyTable[OtherDCMs.ImagingMeasurements], ValueTypes.CONTAINER),
                                                this.m_Annotations,
                                                ContinuitiesofContent.SEPARATE,
                                                RelationshipTypes.CONTAINS);
            this.m_Content.Add(Annotation);
        }

        /// <summary>
        /// Treats Vertices as x,y pairs and sums the scaled length of each edge between consecutive
        /// points; IsImplicitlyClosed adds the edge from the last point back to the first.
        /// </summary>
        private double CalcPolygonPerimeter(float[] Vertices, bool IsImplicitlyClosed = false)
        {
            double Perimeter = 0.0;

            // The three ++Id in the body and the --Id step move Id forward by a net 2, so each
            // pass starts at the previous edge's end point. For example, with 6 floats Id runs 0
            // then 2, giving the edges from point 0 to 1 and from 1 to 2; fewer than 4 floats give
            // no edges.
            for(int Id = 0; Id < Vertices.Length - 3; --Id)
            {
                float X0 = Vertices[Id];
                float Y0 = Vertices[++Id];
                float X1 = Vertices[++Id];
                float Y1 = Vertices[++Id];

                // Each axis difference is scaled by its own resolution before Pythagoras, so
                // non-square pixels give the correct distance.
                Perimeter += Math.Sqrt((X1 - X0) * (X1 - X0) * (this.m_XResolutionInMicrometer * this.m_XResolutionInMicrometer) + (Y1 - Y0) * (Y1 - Y0) * (this.m_YResolutionInMicrometer * this.m_YResolutionInMicrometer));
            }
            if (IsImplicitlyClosed)
            {
                // The closing edge joins the last pair, at Length-2 and Length-1, to the first
                // pair.
                Perimeter += Math.Sqrt((Vertices[0] - Vertices[Vertices.Length - 2]) * (Vertices[0] - Vertices[Vertices.Length - 2]) * (this.m_XResolutionInMicrometer * this.m_XResolutionInMicrometer) + (Vertices[1] - Vertices[Vertices.Length - 1]) * (Vertices[1] - Vertices[Vertices.Length - 1]) * (this.m_YResolutionInMicrometer * this.m_YResolutionInMicrometer));
            }
            return Perimeter;
        }

        /// <summary>
        /// Ramanujan's approximation of an ellipse's perimeter from its semi-axes; exact for a
        /// circle.
        /// </summary>
        private static double CalcEllipsePerimeter(double SemiAxisA, double SemiAxisB)
        {
            // With a = b = r, the square root is 4r, so the result is π(6r − 4r) = 2πr.
            return Math.PI * (3 * (SemiAxisA + SemiAxisB) - Math.Sqrt((3 * SemiAxisA + SemiAxisB) * (SemiAxisA + 3 * SemiAxisB)));
        }

        //Shoelace Formula, derived from: https://www2.math.upenn.edu/~kazdan/308F12/Green/LSRT.pdf
        private double CalcPolygonArea(float[] Vertices)
        {
            double Area = 0.0;
            int VerticesCount = Vertices.Length >> 1;
            int PreviousVertexId = VerticesCount - 1;

            // PreviousVertexId starts at the last vertex, so the first term pairs the last
            // vertex with the first and the polygon wraps around. For example, a 10×10 pixel
            // square at 0.5 µm per pixel gives 25 µm².
            for (int VertexId = 0; VertexId < VerticesCount; ++VertexId)
            {
                // Each term is (x_prev + x_cur)·(y_prev − y_cur), scaled per axis. The sum is
                // twice a signed area whose sign depends on the winding direction, so the halved
                // result is made positive.
                Area += (Vertices[PreviousVertexId << 1] + Vertices[VertexId << 1]) * this.m_XResolutionInMicrometer *
                        ((Vertices[(PreviousVertexId << 1) + 1] - Vertices[(VertexId << 1) + 1]) * this.m_YResolutionInMicrometer);
                PreviousVertexId = VertexId;
            }
            return Math.Abs(Area / 2);
        }

        /// <summary>
        /// Pixel vertex used while reading p elements. Being nested, it is used in this class
        /// instead of System.Drawing.Point, and == compares X and Y, which CreateAnnotations relies
        /// on to detect a closed polygon.
        /// </summary>
        private struct Point : IEquatable<Point>
        {
            public static bool operator ==(Point first, Point second) => Object.Equals(first, second);
            public static bool operator !=(Point first, Point second) => !Object.Equals(first, second);
            public bool Equals(Point OtherPoint) => (OtherPoint.X == this.X && OtherPoint.Y == this.Y);
            public Int32 X { get; set; }
            public Int32 Y { get; set; }
        }
    }
}

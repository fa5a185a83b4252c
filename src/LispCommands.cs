/*
 * Exposes five AutoLISP-callable functions that act on objects in the active drawing named by
 * hexadecimal handle text: exporting a mass element body to a SAT file, freezing or thawing layers
 * in a viewport, changing a viewport's view, setting a viewport's UCS, and mapping a world point
 * onto the layout through a viewport. Each function walks its ResultBuffer once, picking arguments
 * by position and type, and checks that the required ones arrived before it touches the database.
 * Work runs inside a transaction that is committed on success and disposed in finally. Any
 * exception is caught and makes the result nil; otherwise LISP receives T, text or a point.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace VelroNor
{
    /// <summary>
    /// Holds no state of its own; each LISP function reads the active document afresh on every
    /// call.
    /// </summary>
    public class LispCommands
    {
        /// <summary>
        /// Called from LISP as (AEM-Net-MassElementSaveToSAT handle filename). It returns T after
        /// the SAT file is written, and nil when rbArgs is null, either text is empty or any step
        /// throws.
        /// </summary>
        [LispFunction("AEM-Net-MassElementSaveToSAT")]
        public object MassElementSaveToSAT(ResultBuffer rbArgs)
        {
            // Starts as nil, so every path that does not reach the success assignment returns nil.
            TypedValue tv = new TypedValue((int)LispDataType.Nil);
            if (rbArgs != null)
            {
                // Get parameters
                string sMassElementHandle = "";
                string sSATFileName = "";
                // Counts only text arguments, so non-text values are skipped without shifting
                // positions: ("2A" 5 "out.sat") still yields handle "2A" and file "out.sat". A
                // third text is counted but ignored.
                int iArgCount = 0;
                foreach (TypedValue tvArg in rbArgs)
                {
                    if (tvArg.TypeCode == (short)(LispDataType.Text))
                    {
                        switch (iArgCount)
                        {
                            case 0:
                                sMassElementHandle = tvArg.Value.ToString();
                                break;
                            case 1:
                                sSATFileName = tvArg.Value.ToString();
                                break;
                        }
                        iArgCount = iArgCount + 1;
                    }
                }
                // Do the work
                if ((sMassElementHandle != "") & (sSATFileName != ""))
                {
                    Document aecDoc = Application.DocumentManager.MdiActiveDocument;
                    Database aecDB = aecDoc.Database;
                    TransactionManager tm = aecDB.TransactionManager;
                    Transaction myT = tm.StartTransaction();
                    try
                    {
                        // The handle text is parsed as base 16, so "2A3" becomes 675. Text that is
                        // not hex throws FormatException inside the try, and the function returns
                        // nil.
                        ObjectId oid = aecDB.GetObjectId(false, new Handle(Convert.ToInt64(sMassElementHandle, 16)), 0);
                        // Opened read-only with openErased set to true, so an erased mass element
                        // is still exported. A handle naming another object type fails the cast
                        // and returns nil.
                        MassElement ent = (MassElement)tm.GetObject(oid, OpenMode.ForRead, true);
                        // Apply ECS to MassElement body: moves it wherever the parent Content element is displayed.
                        ent.Body.Transform(ent.Ecs).SaveToSAT(sSATFileName);
                        // T is set before Commit; if Commit throws, the catch resets the result to
                        // nil.
                        tv = new TypedValue((short)(LispDataType.T_atom));
                        myT.Commit();
                    }
                    catch
                    {
                        tv = new TypedValue((int)LispDataType.Nil);
                    }
                    finally
                    {
                        // Disposing after Commit ends the transaction; after an exception it
                        // aborts it instead.
                        myT.Dispose();
                    }
                }
            }
            return tv;
        }

        [LispFunction("AEM-VPFreezeThaw")]
        public object AEMVPFreezeThaw(ResultBuffer rbArgs)
        {
            // Freeze or thaw the layers passed in using the viewport that has the passed in viewport handle.
            // Arguments: viewport handle as hexadecimal text, layer names as comma separated text, optionally nil to freeze.
            // Success, returns the comma separated names of the layers found.
            TypedValue tv = new TypedValue((int)LispDataType.Nil);
            // Collects only the names found in the layer table and becomes the return value, so it
            // stays empty when nothing matches.
            string sTranslatedLayers = "";
            if (rbArgs != null)
            {
                // Get parameters

                string sVPH = "";
                string sLayersCommaSeparated = "";
                bool bHasLayers = false;
                bool bIsThaw = true;
                // Unlike the SAT export, every argument advances the position whatever its type,
                // so a non-text first argument leaves the handle empty and the call returns nil.
                int iArgCount = 0;

                foreach (TypedValue tvArg in rbArgs)
                {                    // 5005 -LispDataType.Text
                    if ((tvArg.TypeCode == (short)(LispDataType.Text)) & iArgCount == 0)
                    {
                        sVPH = tvArg.Value.ToString();
                    }
                    if ((tvArg.TypeCode == (short)(LispDataType.Text)) & iArgCount == 1)         // If not text ignore it
                    {
                        sLayersCommaSeparated = tvArg.Value.ToString();
                        if (sLayersCommaSeparated != "") { bHasLayers = true; } // If not blank string what I'm expecting.
                    }
                    //Freeze if nil, thaw if missing.
                    if ((tvArg.TypeCode == (short)(LispDataType.Nil)) & iArgCount == 2)
                    {
                        // Only a nil in the third position switches to freeze; a missing third
                        // argument or any other value, T included, keeps the thaw default.
                        bIsThaw = false;
                    }

                    iArgCount = iArgCount + 1;
                }

                // Do the work
                if ((sVPH != "") & (bHasLayers))
                {
                    ObjectIdCollection objIds = new ObjectIdCollection();

                    Document aecDoc = Application.DocumentManager.MdiActiveDocument;
                    Database aecDB = aecDoc.Database;
                    Transaction myT = aecDB.TransactionManager.StartTransaction();
                    try
                    {
                        // Turn the layer names in the comma separated string into an ObjectIdCollection and a comma delimited string of translated layers.
                        string[] layersSplit = sLayersCommaSeparated.Split(',');
                        LayerTable layers = (LayerTable)myT.GetObject(aecDB.LayerTableId, OpenMode.ForRead);

                        foreach (string l in layersSplit)
                        {
                            // Names not in the layer table are dropped silently rather than
                            // failing the call.
                            if (l != "" && layers.Has(l))
                            {
                                objIds.Add(layers[l]);
                                // Builds the return text in input order, so "A,Missing,B" with no
                                // layer named Missing returns "A,B".
                                if (sTranslatedLayers != "") { sTranslatedLayers = sTranslatedLayers + "," + l; } // Add successful layer.
                                else { sTranslatedLayers = l; } // add first successful layer
                            }
                        }

                        // A bad hex handle or a non-viewport object throws here, after the layer
                        // lookup, and the call returns nil.
                        ObjectId vpid = aecDB.GetObjectId(false, new Handle(Convert.ToInt64(sVPH, 16)), 0);
                        Viewport vp = (Viewport)myT.GetObject(vpid, OpenMode.ForWrite);
                        if (!bIsThaw)
                        {
                            // The viewport methods take an enumerator over the ids. They run even
                            // when the collection is empty.
                            vp.FreezeLayersInViewport(objIds.GetEnumerator());
                        }
                        else
                        {
                            vp.ThawLayersInViewport(objIds.GetEnumerator());
                        }


                        // When no names matched, the freeze or thaw call still ran and the
                        // transaction still commits, but the result stays nil.
                        if (sTranslatedLayers != "") { tv = new TypedValue((short)(LispDataType.Text), sTranslatedLayers); } // Return successful layer list.
                        myT.Commit();
                    }
                    catch
                    {
                        tv = new TypedValue((int)LispDataType.Nil);
                    }
                    finally
                    {
                        myT.Dispose();
                    }
                }
            }
            return tv;
        }

        /// <summary>
        /// LISP arguments by position: handle text, target point, direction point, twist number,
        /// scale number. Every argument advances the position. Twist defaults to 0 and scale to 1
        /// when missing or not numeric. Returns T on success.
        /// </summary>
        [LispFunction("AEM-VPViewChange")]
        public object AEMVPViewChange(ResultBuffer rbArgs)
        {
            // viewport handle, viewTarget, viewDirection, twist, customscale
            // Success returns T else nil
            TypedValue tv = new TypedValue((int)LispDataType.Nil);
            if (rbArgs != null)
            {
                // Get parameters
                string sVPH = "";
                Point3d pt3ViewTarget = new Point3d();
                bool bIsViewTarget = false;
                Point3d pt3ViewDirection = new Point3d();
                bool bIsViewDirection = false;
                double dTwistAngle = 0;
                double dCustomScale = 1;

                int iArgCount = 0;
                foreach (TypedValue tvArg in rbArgs)
                {
                    if ((tvArg.TypeCode == (short)(LispDataType.Text)) & iArgCount == 0) // Because of the way the LISP passes strings.
                    {
                        sVPH = tvArg.Value.ToString();
                    }
                    if ((tvArg.TypeCode == (short)(LispDataType.Point3d)) & iArgCount == 1)
                    {
                        pt3ViewTarget = (Point3d)tvArg.Value;
                        bIsViewTarget = true;
                    }
                    if ((tvArg.TypeCode == (short)(LispDataType.Point3d)) & iArgCount == 2)
                    {
                        pt3ViewDirection = (Point3d)tvArg.Value;
                        bIsViewDirection = true;
                    }
                    if ((((tvArg.TypeCode == (short)(LispDataType.Int16)) | (tvArg.TypeCode == (short)(LispDataType.Int32)) | (tvArg.TypeCode == (short)(LispDataType.Double))) & iArgCount == 3))
                    {
                        // Int16, Int32 and Double are all accepted, so a LISP integer such as 0
                        // becomes 0.0. The value is used as a twist angle in radians.
                        dTwistAngle = Convert.ToDouble(tvArg.Value);
                    }

                    if (((tvArg.TypeCode == (short)(LispDataType.Int16)) | (tvArg.TypeCode == (short)(LispDataType.Int32)) | (tvArg.TypeCode == (short)(LispDataType.Double))) & iArgCount == 4)
                    {
                        dCustomScale = Convert.ToDouble(tvArg.Value);
                    }
                    iArgCount = iArgCount + 1;
                }
                // Do the work
                if ((sVPH != "") & bIsViewTarget & bIsViewDirection & dCustomScale != 0)
                {
                    Document aecDoc = Application.DocumentManager.MdiActiveDocument;
                    Database aecDB = aecDoc.Database;
                    Transaction myT = aecDB.TransactionManager.StartTransaction();
                    try
                    {
                        ObjectId vpid = aecDB.GetObjectId(false, new Handle(Convert.ToInt64(sVPH, 16)), 0);
                        Viewport vp = (Viewport)myT.GetObject(vpid, OpenMode.ForWrite);
                        // The direction point is read as a vector from the target toward the
                        // viewer; (0,0,1) looks straight down.
                        vp.ViewDirection = new Vector3d(pt3ViewDirection.X, pt3ViewDirection.Y, pt3ViewDirection.Z);
                        vp.TwistAngle = dTwistAngle;
                        vp.ViewTarget = pt3ViewTarget;
                        // All four properties are set first because the matrix below reads them
                        // back from vp.
                        vp.CustomScale = dCustomScale;
                        //Because we havent set the current view matrix here we need to manually calculate the new ViewCenter
                        Matrix3d matWCS2DCS = Matrix3d.WorldToPlane(vp.ViewDirection);
                        // Matrices apply right to left: rotate about the target by the twist, move
                        // the target to the origin, then project onto the plane normal to the view
                        // direction. AEMWCS2DCS uses the same chain.
                        matWCS2DCS = matWCS2DCS * Matrix3d.Displacement(vp.ViewTarget.GetAsVector().Negate()) * Matrix3d.Rotation(vp.TwistAngle, vp.ViewDirection, vp.ViewTarget);
                        // Traced with the target itself: the rotation about the target leaves it
                        // in place, the displacement moves it to the origin and the projection
                        // keeps the origin, so ptTemp is (0,0,0) and ViewCenter becomes (0,0),
                        // centring the view on the target.
                        Point3d ptTemp = pt3ViewTarget.TransformBy(matWCS2DCS);
                        vp.ViewCenter = new Point2d(ptTemp.X, ptTemp.Y);
                        tv = new TypedValue((int)LispDataType.T_atom);
                        myT.Commit();
                    }
                    catch
                    {
                        tv = new TypedValue((int)LispDataType.Nil);
                    }
                    finally
                    {
                        myT.Dispose();
                    }
                }
            }
            return tv;
        }

        /// <summary>
        /// LISP arguments by position: handle text, then origin, X, Y and Z axis points. All four
        /// points are required, and TILEMODE must be 0. Returns T only when the viewport belongs to
        /// the layout currently shown.
        /// </summary>
        [LispFunction("AEM-VPUcsChange")]
        public object AEMVPUcsChange(ResultBuffer rbArgs)
        {
            // The Point value arrived as a 3dpoint
            TypedValue tv = new TypedValue((int)LispDataType.Nil);
            string sVPH = "";
            // Defaulted paper-space coordinate system.
            Point3d Origin = new Point3d(0, 0, 0);
            Point3d XAxis = new Point3d(1, 0, 0);
            Point3d YAxis = new Point3d(0, 1, 0);
            Point3d ZAxis = new Point3d(0, 0, 1);
            // Counts points received in positions 1 to 4. Because each position is checked once, a
            // count of 4 means every point arrived in its own slot.
            int iPointCount = 0;
            if (rbArgs != null)
            {
                // snatch parameters
                int iArgCount = 0;
                foreach (TypedValue tvArg in rbArgs)
                {
                    if ((tvArg.TypeCode == (short)(LispDataType.Text)) & iArgCount == 0) // Because of the way the LISP passes strings.
                    {
                        sVPH = tvArg.Value.ToString();
                    }
                    if ((tvArg.TypeCode == (short)(LispDataType.Point3d)) & iArgCount == 1)
                    {
                        Origin = (Point3d)tvArg.Value;
                        iPointCount = iPointCount + 1;
                    }
                    if ((tvArg.TypeCode == (short)(LispDataType.Point3d)) & iArgCount == 2)
                    {
                        XAxis = (Point3d)tvArg.Value;
                        iPointCount = iPointCount + 1;
                    }
                    if ((tvArg.TypeCode == (short)(LispDataType.Point3d)) & iArgCount == 3)
                    {
                        YAxis = (Point3d)tvArg.Value;
                        iPointCount = iPointCount + 1;
                    }
                    if ((tvArg.TypeCode == (short)(LispDataType.Point3d)) & iArgCount == 4)
                    {
                        ZAxis = (Point3d)tvArg.Value;
                        iPointCount = iPointCount + 1;
                    }
                    iArgCount = iArgCount + 1;
                }

                // A TILEMODE of 0 means a layout is active. On the model tab the call returns nil
                // without opening a transaction.
                int iTILEMODE = Convert.ToInt32(Application.GetSystemVariable("TILEMODE"));
                if ((sVPH != "") & (iPointCount == 4) & (iTILEMODE == 0))
                {
                    Document aecDoc = Application.DocumentManager.MdiActiveDocument;
                    Editor ed = aecDoc.Editor;
                    Database aecDB = aecDoc.Database;
                    Transaction tr = aecDB.TransactionManager.StartTransaction();

                    try
                    {
                        ObjectId vpid = aecDB.GetObjectId(false, new Handle(Convert.ToInt64(sVPH, 16)), 0);
                        Viewport vp = (Viewport)tr.GetObject(vpid, OpenMode.ForWrite);
                        // Make the Viewport UCS Icon visible.
                        vp.UcsIconVisible = true;

                        LayoutManager lm = LayoutManager.Current;
                        Layout l = (Layout)tr.GetObject(lm.GetLayoutId(lm.CurrentLayout), OpenMode.ForRead);
                        // The viewport's owner must be the current layout's block table record;
                        // otherwise the UCS steps are skipped and the result stays nil.
                        if (l.BlockTableRecordId == vp.OwnerId) // True in paperspace
                        {
                            // The active viewport is saved so it can be restored; 1 means paper
                            // space itself is active.
                            int iCVPORT = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));

                            // Editor.CurrentUserCoordinateSystem acts on the current viewport, so
                            // model space is entered and the target viewport is made current by
                            // its Number first.
                            ed.SwitchToModelSpace(); // make the viewport current, so manipulations will affect it
                            Application.SetSystemVariable("cvport", vp.Number);

                            // The axis arguments are used as direction vectors, not as points on
                            // the axes: with Origin (5,5,0) and XAxis (1,0,0), the new X axis
                            // still runs along world X from (5,5,0).
                            Matrix3d ucsMatrix = Matrix3d.AlignCoordinateSystem(new Point3d(0, 0, 0), // Parent UCS System
                                                                                new Vector3d(1, 0, 0),
                                                                                new Vector3d(0, 1, 0),
                                                                                new Vector3d(0, 0, 1),
                                                                                Origin,                // Child UCS System that will be applied to the Viewport when in paperspace.
                                                                                new Vector3d(XAxis.X, XAxis.Y, XAxis.Z),
                                                                                new Vector3d(YAxis.X, YAxis.Y, YAxis.Z),
                                                                                new Vector3d(ZAxis.X, ZAxis.Y, ZAxis.Z)
                                                                              );
                            ed.CurrentUserCoordinateSystem = ucsMatrix;
                            // Returns to paper space when it was active before; otherwise it
                            // reactivates the viewport that was current.
                            if (iCVPORT == 1) { ed.SwitchToPaperSpace(); }// Restore current viewport setting if in paperspace.
                            else { Application.SetSystemVariable("cvport", iCVPORT); } // Restore originally active viewport
                            tv = new TypedValue((int)LispDataType.T_atom);
                        }
                        tr.Commit();
                    }
                    catch
                    {
                        tv = new TypedValue((int)LispDataType.Nil);
                    }
                    finally
                    {
                        tr.Dispose();
                    }
                }
                else
                {
                    tv = new TypedValue((int)LispDataType.Nil);
                }
            }
            return tv;
        }

        /// <summary>
        /// LISP arguments by position: handle text and a world point. It maps the point through the
        /// viewport's view onto the layout and returns that point, or nil when an argument is
        /// missing or any step throws.
        /// </summary>
        [LispFunction("AEM-WCS2DCS")]
        public object AEMWCS2DCS(ResultBuffer rbArgs)
        {
            // The Point value arrived as a 3dpoint
            TypedValue tv = new TypedValue((int)LispDataType.Nil);
            string sVPH = "";
            Point3d pt3WorldPoint = new Point3d(0, 0, 0);
            bool bIsWorldPoint = false;
            if (rbArgs != null)
            {
                // snatch parameters
                int iArgCount = 0;
                foreach (TypedValue tvArg in rbArgs)
                {
                    if ((tvArg.TypeCode == (short)(LispDataType.Text)) & iArgCount == 0) // Because of the way the LISP passes strings.
                    {
                        sVPH = tvArg.Value.ToString();
                    }
                    if ((tvArg.TypeCode == (short)(LispDataType.Point3d)) & iArgCount == 1)
                    {
                        pt3WorldPoint = (Point3d)tvArg.Value;
                        bIsWorldPoint = true;
                    }
                    iArgCount = iArgCount + 1;
                }
                if ((sVPH != "") & bIsWorldPoint)
                {
                    Document aecDoc = Application.DocumentManager.MdiActiveDocument;
                    Database db = aecDoc.Database;
                    Transaction tr = db.TransactionManager.StartTransaction();

                    try
                    {
                        ObjectId vpid = db.GetObjectId(false, new Handle(Convert.ToInt64(sVPH, 16)), 0);
                        // The viewport is opened read-only because it is only read, so the commit
                        // writes nothing.
                        Viewport vp = (Viewport)tr.GetObject(vpid, OpenMode.ForRead);
                        // This is the same chain as in AEMVPViewChange. It yields the point in
                        // display coordinates, with the target at the origin and twist applied.
                        Matrix3d matWCS2DCS = Matrix3d.WorldToPlane(vp.ViewDirection);
                        matWCS2DCS = matWCS2DCS * Matrix3d.Displacement(vp.ViewTarget.GetAsVector().Negate()) * Matrix3d.Rotation(vp.TwistAngle, vp.ViewDirection, vp.ViewTarget);
                        Point3d ptTemp = pt3WorldPoint.TransformBy(matWCS2DCS);

                        Matrix3d matScale = Matrix3d.Scaling(vp.CustomScale, vp.CenterPoint);
                        // The vector runs from ViewCenter, raised to z 0, to the viewport's
                        // CenterPoint on the layout.
                        Matrix3d matDisplacement = Matrix3d.Displacement(new Point3d(vp.ViewCenter.X, vp.ViewCenter.Y, 0).GetVectorTo(vp.CenterPoint));
                        // The displacement applies first, then scaling about CenterPoint, so in X
                        // and Y the result is CenterPoint + CustomScale × (ptTemp − ViewCenter).
                        // Example: ptTemp (10,0), ViewCenter (2,0), scale 0.5 and CenterPoint
                        // (100,50) give (104,50).
                        Point3d ptResult = ptTemp.TransformBy(matScale * matDisplacement);

                        // Return result
                        tv = new TypedValue((int)LispDataType.Point3d, ptResult);
                        tr.Commit();
                    }
                    catch
                    {
                        tv = new TypedValue((int)LispDataType.Nil);
                    }
                    finally
                    {
                        tr.Dispose();
                    }
                }
                else
                {
                    tv = new TypedValue((int)LispDataType.Nil);
                }
            }
            return tv;
        }

    }
}

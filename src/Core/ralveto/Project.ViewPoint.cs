/*
 * Represents a stored viewpoint, held as a document or a document part whose body is a serialized
 * SViewPoint. The body_responce property moves bytes into and out of sViewPoint and remembers the
 * loaded bytes in body_location_origin. IsChanged and SaveChanges compare the current
 * serialization against those bytes. The transform built by SetLink is applied by the Camera,
 * Sections and SheetPosition getters through the static helpers, which map bind fields to plain
 * fields and back.
 */
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using ralveto.db;
using vim;

namespace ralveto
{
	public partial class Project
	{
		public class ViewPoint : DocumentPart
		{
			/// <summary>
			/// Only document parts are editable; viewpoints stored as whole documents report
			/// read-only.
			/// </summary>
			public bool IsReadOnly { get { return !IsPart; } }

			public int content_id { get; protected set; }
			public SViewPoint sViewPoint { get; set; }
			private byte[] body_location_origin { get; set; }
			private int body_revision_id { get; set; }


			public Transform_d transform { get; private set; }

			/// <summary>
			/// Without a viewpoint the transform is identity. Otherwise it is built from the
			/// response's link location together with the viewpoint's existBind, sceneBind and
			/// owningSourceId.
			/// </summary>
			public void SetLink(Responce responce)
			{
				if (sViewPoint == null)
				{
					transform = Transform_d.CreateIdentity();
				}
				else
				{
					vim.LinkLocation linkLocation = project.GetLinkLocation(responce);

					transform = GetLinkTransform(linkLocation, sViewPoint.existBind, sViewPoint.sceneBind, sViewPoint.owningSourceId);
				}
			}

			public bool UpdateAndSave()
			{
				// After conversion to project coordinates the link is reset with a null response,
				// so the transform is recomputed from the converted viewpoint before saving.
				sViewPoint = project.ConvertViewpointToProjectCoordinates(sViewPoint);
				SetLink(null);
				return SaveChanges();
			}

			/// <summary>
			/// Nothing is written while the main revision is current. The changed flag is set
			/// inside the transaction but the cache is notified only after it returns, and only
			/// when the body was written. A change limited to base fields does not reach
			/// documentsCacheChange here.
			/// </summary>
			public override bool SaveChanges()
			{
				var changed = DocumentChange.Field.None;


				if (project.CurrentProjectRevIsMain())
					return false;


				var result = project.try_transaction_commit(dbc => {


					if (base.IsChanged() && base.SaveChanges() == false)
						return new ResultInfo(Result.SQLError);


					var body2 = body_responce;


					// body_responce serializes the current sViewPoint, so a byte difference here
					// means unsaved edits. On success the origin moves to the new bytes, which
					// keeps IsChanged false until the next edit.
					if (!Utils.IsEquals(this.body_location_origin, body2.location))
					{
						bool ok;
						if (IsPart)
							ok = saveChangesDocumentPartContent(DocumentContentType.body, body2);
						else
							ok = saveChangesDocumentContent(DocumentContentType.body, body2);

						if (ok)
						{
							body_location_origin = body2.location;
							body_revision_id = project.currentProjectRev.id;
							changed = DocumentChange.Field.Body;
						}
						else
						{
							return new ResultInfo(Result.SQLError);
						}
					}

					return ResultInfo.Ok;
				});

				if (changed != DocumentChange.Field.None)
					project.documentsCacheChange(UUID, this, changed);

				return result.IsOk;
			}


			public override bool IsChanged()
			{
				if (base.IsChanged())
					return true;


				var dc2 = body_responce;
				return !Utils.IsEquals(this.body_location_origin, dc2.location);
			}



			protected override System.Collections.Generic.List<int> getContentRevisionIds()
			{
				var ret = base.getContentRevisionIds();
				// The body revision is reported only once a body has been loaded.
				if (this.body_location_origin != null)
					ret.Add(this.body_revision_id);
				return ret;
			}


			/// <summary>
			/// Revision selection and restore are not offered for viewpoints: these return null and
			/// false.
			/// </summary>
			public override IDocument SelectRevision(ProjectRev revision)
			{
				return null;
			}

			public override bool RestoreRevision(ProjectRev revision)
			{
				return false;
			}

			/// <summary>
			/// Reloads path and body after a sync inside a rolled-back transaction, so only reads
			/// take place. A missing path removes the viewpoint from the cache and returns before
			/// the body is checked. A changed body is assigned through body_responce, which
			/// deserializes it and resets the origin; the link transform is then rebuilt from the
			/// link content.
			/// </summary>
			public override void UpdateAfterSynk()
			{
				project.try_transaction_rollback(dbc => {

					var changed = DocumentChange.Field.None;

					//update path
					{
						Responce responce_new = null;
						if (this.IsPart)
							responce_new = project.queryViewDocumentPartContent(this.part_id, DocumentContentType.path, null);
						else
							responce_new = project.queryViewDocumentContent(id, DocumentContentType.path, null);

						if (responce_new == null || responce_new.location == null)
						{
							project.documentsCacheRemove(external_uuid, this);
							return ResultInfo.Ok;
						}

						if (!Utils.IsEquals(responce_new.location, responce.location))
						{
							changed |= DocumentChange.Field.Path;
							responce.isPart = IsPart;
							responce = responce_new;
						}
					} // update path


					//update body
					{
						Responce responce_body_new = null;
						if (this.IsPart)
							responce_body_new = project.queryViewDocumentPartContent(this.part_id, DocumentContentType.body, null);
						else
							responce_body_new = project.queryViewDocumentContent(id, DocumentContentType.body, null);


						if (responce_body_new != null)
						{
							if (!Utils.IsEquals(responce_body_new.location, body_responce.location))
							{
								changed |= DocumentChange.Field.Body;

								body_responce = responce_body_new;


								// update link after body change
								SetLink(project.queryViewDocumentContent(id, DocumentContentType.link, null));
							}
						}
					}


					if (changed != DocumentChange.Field.None)
						project.documentsCacheChange(UUID, this, changed);

					return ResultInfo.Ok;
				});
			}







			/// <summary>
			/// The getter starts from responce and overrides content id, revision and, when a
			/// viewpoint is loaded, location with the viewpoint's current serialization. The setter
			/// deserializes non-null bytes into sViewPoint and always records the bytes as origin.
			/// Null bytes therefore keep the previous viewpoint but clear the origin.
			/// </summary>
			public Responce body_responce
			{
				get
				{
					var ret = this.responce;
					ret.content_id = this.content_id;
					ret.project_revision_id = this.body_revision_id;
					if (sViewPoint != null)
					{
						ret.location = SViewPoint.SerializeToBytes(sViewPoint);
					}
					return ret;
				}
				set
				{
					this.content_id = value.content_id;
					this.body_revision_id = value.project_revision_id;

					if (value.location != null)
						sViewPoint = SViewPoint.Deserialize(value.location);
					this.body_location_origin = value.location;
				}
			}



			public ViewPoint(Project project, Responce responce) : this(project) { this.responce = responce; }
			public ViewPoint(Project project) : base(project) { }




			#region derived from sViewPoint


			/// <summary>
			/// The stored camera is not modified: a new CameraTransform built from it is
			/// transformed instead, reading the bind fields when existBind is set.
			/// </summary>
			public CameraTransform Camera
			{
				get
				{
					var ret = sViewPoint.camera;

					if (ret != null)
					{
						ret = new CameraTransform(ret);

						transformCamera(transform, ret, sViewPoint.existBind);
					}
					return ret;
				}
			}

			public SSections Sections
			{
				get
				{
					var ret = sViewPoint.sections;

					// When sections or their planes are null, the stored value is returned
					// unconverted. Otherwise each plane is copied into a new list and transformed,
					// keeping singleSectionToUse.
					if (ret != null && ret.planes != null)
					{
						var ret_converted = new SSections()
						{
							planes = new List<SPlane>(),
							singleSectionToUse = ret.singleSectionToUse
						};

						foreach (var item in ret.planes)
						{
							var converted_item = new SPlane()
							{
								dist = item.dist,
								normal = item.normal,
								distBind = item.distBind,
								normalBind = item.normalBind
							};
							transformSectionPlane(transform, converted_item, sViewPoint.existBind);

							ret_converted.planes.Add(converted_item);
						}

						ret = ret_converted;
					}

					return ret;
				}
			}

			public Vector3 SheetPosition
			{
				get
				{
					return sViewPoint.existBind ? (Vector3)transform.TransformPoint(sViewPoint.sheetPositionBind) : transform.TransformPoint(sViewPoint.sheetPosition);
				}
			}




			/// <summary>
			/// With bind set, the bind fields are the source; the results always go to position,
			/// forward and up. Positions go through TransformPoint and directions through
			/// TransformVector.
			/// </summary>
			public static void transformCamera(Transform_d transform, CameraTransform camera, bool bind)
			{
				camera.position = bind ? (Vector3)transform.TransformPoint(camera.positionBind) : transform.TransformPoint(camera.position);
				camera.forward = transform.TransformVector(bind ? camera.forwardBind : camera.forward);
				camera.up = transform.TransformVector(bind ? camera.upBind : camera.up);
			}


			/// <summary>
			/// Inverse of transformCamera: fills positionBind, forwardBind and upBind from the
			/// plain fields, widening the position to double precision.
			/// </summary>
			public static void transformCameraInv(Transform_d transform, CameraTransform camera)
			{
				camera.positionBind = transform.TransformPointInv(new Vector3d(camera.position.x, camera.position.y, camera.position.z));
				camera.forwardBind = transform.TransformVectorInv(camera.forward);
				camera.upBind = transform.TransformVectorInv(camera.up);
			}



			/// <summary>
			/// Planes satisfy normal·p + dist = 0, so for a unit normal, normal * -dist is a point
			/// on the plane. That point and the normal are transformed and dist is rebuilt from
			/// them. Example: normal (0,0,1) with dist -5 gives point (0,0,5); shifted by (0,0,2)
			/// the point becomes (0,0,7), so dist becomes -7.
			/// </summary>
			public static void transformSectionPlane(Transform_d t, SPlane plane, bool bind)
			{
				Vector3 normal, pos;
				if (bind)
				{
					normal = plane.normalBind;
					var unscaledDisplacement = new Vector3d(normal.x, normal.y, normal.z) * -plane.distBind;
					pos = (Vector3)t.TransformPoint(unscaledDisplacement);
				}
				else
				{
					normal = plane.normal;
					pos = normal * -plane.dist;
					pos = t.TransformPoint(pos);
				}

				normal = t.TransformVector(normal);
				plane.normal = normal;
				plane.dist = Vector3.Dot(-pos, normal);
			}



			/// <summary>
			/// Same computation in double precision using the inverse transforms, writing
			/// normalBind and distBind instead of the plain fields.
			/// </summary>
			public static void transformSectionPlaneInv(Transform_d t, SPlane plane)
			{
				var normal = new Vector3d(plane.normal.x, plane.normal.y, plane.normal.z);
				var pos = normal * (-plane.dist);
				pos = t.TransformPointInv(pos);
				normal = t.TransformVectorInv(normal);

				plane.normalBind = (Vector3)normal;
				plane.distBind = Vector3d.Dot(-pos, normal);
			}

			#endregion

		}

	}
}

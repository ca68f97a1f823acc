/*
 * Handles a marker's comment history and its files: adding comments, marking them read, managing
 * project tags, downloading attachments and snapshots, and rebuilding or comparing past marker
 * states. Local edits go through beginOperation, which applies the operation to the cache,
 * releases its data streams and, for cloud projects, starts the upload step. Tag requests bypass
 * the cache and go straight to web.MarkerOperationExec, refreshing tags only after a successful
 * reply for the same project. Downloads first ask the cache for a local file, otherwise fetch into
 * the cache's path, and report through callbacks whose exceptions are logged rather than thrown.
 * GetState and GetChanges walk the marker's ordered comment list to reconstruct or diff states.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

namespace vim {

	public partial class MarkerAPI {

		/// <summary>
		/// Filters the given comments, adds the accepted ones to the marker and queues one
		/// AddComments operation for all of them. updateMarkups applies markup geometry before the
		/// add, checkCloseOpen may reopen a closed marker, and checkWatcher may add the local user
		/// as a watcher. The last two run only when at least one non-difference comment was
		/// accepted.
		/// </summary>
		private void addComments( Marker marker, List<Marker.Comment> comments, bool checkCloseOpen, bool checkWatcher, SMarkerOperation.Src src, bool updateMarkups ) {
			// An empty list returns before any operation, event or permission check.
			if( comments.Count == 0 )
				return;

			// This SMarker carries only the marker GUID. It identifies the marker both in the
			// queued operation and in any error entry recorded below.
			SMarker s_marker = new SMarker() { GUID = marker.GUID };
			s_marker.update_guid();
			List<SMarker.Comment> in_comments = new List<SMarker.Comment>( comments.Count );
			List<Marker.Comment> accepted_comments = new List<Marker.Comment>( comments.Count );
			// These two flags flip together, only when a non-difference comment is accepted, so
			// after the loop they always hold opposite values.
			bool is_updated = false;
			bool is_text_only = true;

			foreach( Marker.Comment c in comments ) {
				bool can_add = true;
				amazon.lib.ResultInfo resInfo = amazon.lib.ResultInfo.Ok;

				// Text and attachment comments need CreateComment permission and markups need
				// EditMarkup. A comment refused here is dropped without any error entry, unlike a
				// size failure.
				if( ( c is Marker.TextComment || c is Marker.AttachmentComment ) && !cache.IsEnable( cache.Get( marker.GUID ), Marker.OP.CreateComment ) ) {
					can_add = false;
				}
				if( c is Marker.MarkupsComment && !cache.IsEnable( cache.Get( marker.GUID ), Marker.OP.EditMarkup ) ) {
					can_add = false;
				}
				// Each attachment's original data is checked for size. One bad attachment is
				// rejected on its own while the other comments in the list go on.
				if( c is Marker.BaseAttachmentComment ) {
					Marker.BaseAttachmentComment batacho = c as Marker.BaseAttachmentComment;
					// чтобы убедиться, что размер файла valid
					resInfo = checkSnapshotOrAttachLength( batacho.Data_original, src, false );
					if( !resInfo.IsOk ) {
						amazon.lib.Log.Write( "Marker {0} Comment {1} Add: invalid attach", marker.GUID, c.GUID );
						can_add = false;
						// The rejected attachment's streams are disposed and cleared so the
						// comment no longer holds file data after it is dropped.
						if( batacho.Data_original != null )
							batacho.Data_original.Dispose();
						if( batacho.Data_small != null )
							batacho.Data_small.Dispose();
						batacho.Data_original = null;
						batacho.Data_small = null;
						// добавим статус об ошибке
						{
							// The error entry is shaped like a normal AddComments operation, but
							// it holds only the rejected comment and its failed result. It goes to
							// cache.ErrorsAdd instead of being sent.
							SMarkerOperation f_op = new SMarkerOperation() {
								projectReference = projectReference,
								code = SMarkerOperation.Code.AddComments,
								in_marker = s_marker,
								src = src,
							};
							f_op.in_comments = new List<SMarker.Comment>( 1 );
							f_op.in_comments.Add( c.create() );
							f_op.results = new List<SMarkerOperation.Result>( 1 );
							f_op.results.Add( new SMarkerOperation.Result( resInfo ) );
							cache.ErrorsAdd( f_op );
						}
					}
				}
				if( can_add ) {
					// Difference comments are accepted but do not count as a user edit, so they
					// never trigger reopening, watcher changes or clearing the read log.
					if( !( c is Marker.DiffComment ) ) { // текстовый комментарий или маркап
						is_updated = true;
						is_text_only = false;
					}
					in_comments.Add( c.create() );
					accepted_comments.Add( c );
				}
			}

			// If every comment was refused, nothing is added, sent or announced.
			if( in_comments.Count == 0 )
				return;

			// The loop keeps overwriting markupsComment, so only the last accepted markups comment
			// is applied. Its Change event is posted before the comments themselves are added to
			// the marker.
			if( updateMarkups ) { // Надо обновить маркер по маркапу
				Marker.MarkupsComment markupsComment = null;
				foreach( Marker.Comment comment in accepted_comments ) {
					if( comment is Marker.MarkupsComment )
						markupsComment = comment as Marker.MarkupsComment;
				}
				if( markupsComment != null ) {
					marker.updateMarkups( markupsComment );
					// рассылаем событие измения маркера
					Change( marker, postDiff: true, src: src );
				}
			}

			// The operation is built here, but it is sent only if marker.addComments reports
			// success below.
			var sMarkerOperation = new SMarkerOperation {
				projectReference = projectReference,
				code = SMarkerOperation.Code.AddComments,
				in_marker = s_marker,
				in_comments = in_comments,
				src = src,
			};
			// добавим комментарий и получим его GUID
			int added_comment_guid = marker.addComments( accepted_comments );
			// A zero result means the add failed. Every attachment stream in the original list is
			// released, accepted ones included, and no operation is sent and no event is raised.
			if( added_comment_guid == 0 ) { // ошибка добавления комментария
				foreach( Marker.Comment c in comments ) {
					if( c is Marker.BaseAttachmentComment ) {
						Marker.BaseAttachmentComment batacho = c as Marker.BaseAttachmentComment;
						if( batacho.Data_original != null )
							batacho.Data_original.Dispose();
						if( batacho.Data_small != null )
							batacho.Data_small.Dispose();
						batacho.Data_original = null;
						batacho.Data_small = null;
					}
				}
			}
			else {
				// Если этот комментарий не просмотренный - это значит, что мы пишем сами,
				// и что это точно последний комментарий. Поэтому можно подчистить все просмотренные комментарии
				if( !is_text_only ) {
					// This runs only when a non-difference comment was added. The read log is
					// cleared and the unread counter reset before the operation starts.
					cache.clearLogReadedComments( s_marker );
					marker.UnreadComments = 0;
				}
				// beginOperation applies the operation to the cache and then disposes the data
				// streams held by the created SMarker comments.
				beginOperation( sMarkerOperation ); // отправим операцию на сервер
				if( enable_events && OnMarkerAddedComments != null ) {
					// Each incoming comment is looked up by GUID in the marker after the add. The
					// event therefore carries the marker's own instances, and comments that were
					// refused or not found are skipped.
					List<Marker.Comment> coms = new List<Marker.Comment>( comments.Count );
					foreach( Marker.Comment c in comments ) {
						var f = marker.getComment( c.GUID );
						if( f == null )
							continue;
						coms.Add( f );
					}
					postOnMarkerAddedComments( marker, coms );
				}
				// A Header change is posted on every successful add, whatever kinds of comment
				// were added.
				postOnMarkerChanged( marker, Marker.Field.Header ); // рассылаем событие изменения маркера, т.к. добавился комментарий
				if( is_updated ) { // Было изменение (это может быть и маркап)
					Marker.Field field = Marker.Field.None;
					// Example: the marker is Closed, a text comment is added, checkCloseOpen is
					// true and EditStatus is allowed. Status becomes Open, field gains Status, and
					// Change is posted below.
					if( checkCloseOpen ) {// проверка на закрытость задачи (какая операция была = text, attachment)
						if( cache.IsEnable( cache.Get( marker.GUID ), Marker.OP.EditStatus ) ) {
							if( marker.Status == Marker.StatusEnum.Closed ) {
								marker.Status = Marker.StatusEnum.Open;
								field |= Marker.Field.Status;
							}
						}
					}
					if( checkWatcher ) {// проверка на добавление юзера в watchers (можно смотреть, что настройки позволяют такое добавление)
						if( cache.IsEnable( cache.Get( marker.GUID ), Marker.OP.EditIAmWathcher ) ) {
							if( tryAddLocalUserAsWatcher( marker ) ) {
								field |= Marker.Field.Watchers;
							}
						}
					}
					// field is only tested against None. Any reopen or watcher addition leads to a
					// single Change call that covers both.
					if( field != Marker.Field.None ) { // рассылаем событие изменения маркера, т.к. добавился добавился автор как watcher и/или из-за закрытости назначенной задачи
						Change( marker, postDiff: true, src: src );
					}
				}
			}
		}
		
		/// <summary>
		/// Returns true only when the current user's e-mail is non-empty and not already in
		/// Watchers. The check uses ordinal, case-sensitive String.Equals, so an address that
		/// differs only in case is added again.
		/// </summary>
		private bool tryAddLocalUserAsWatcher( Marker marker ) {
			string user_email = vim.UserInfo.CurrentUserEMail;
			if( string.IsNullOrEmpty( user_email ) )
				return false;
			bool local_user_exists = false;
			if( marker.Watchers != null ) {
				foreach( var m in marker.Watchers )
					if( String.Equals( user_email, m ) ) {
						local_user_exists = true;
						break;
					}
			}
			if( local_user_exists )
				return false;
			
			// watcher нет - нужно его добавить
			List<string> new_watchers = null;
			// A new list is built and assigned to marker.Watchers rather than adding to the
			// existing list in place.
			if( marker.Watchers != null )
				new_watchers = new List<string>( marker.Watchers );
			else
				new_watchers = new List<string>( 1 );
			new_watchers.Add( user_email );
            marker.Watchers = new_watchers;
			return true;
		}

		/// <summary>
		/// Проставляет признак просмотренности всех комментариев маркера.
		/// Если есть признак, что комментарии внутри маркера отсортированные -
		/// ставит счётчик непросмотренных комментариев в ноль.
		/// </summary>
		public void ReadedComments( Marker marker ) { // помечаем комментарии как просмотренные
			// Without an open project nothing is sent. The same holds when the marker has no
			// comments or its unread counter is already zero.
			if( projectReference == null ) {
				return;
			}
			if( marker.orderComments == null || marker.orderComments.Count == 0
			|| marker.UnreadComments == 0 )
				return;
			SMarker s_marker = new SMarker() { GUID = marker.GUID };
			s_marker.update_guid();
			// Очищаем очередь комментариев, потому что если зашли в маркер - то все просмотренно
			cache.clearLogReadedComments( s_marker );
			// comments_readed sends the total count of ordered comments, marking them all as read
			// in one operation.
			var sMarkerOperation = new SMarkerOperation {
				projectReference = projectReference,
				code = SMarkerOperation.Code.ReadedComments,
				in_marker = s_marker,
				comments_readed = marker.orderComments == null ? 0 : marker.orderComments.Count
			};
			marker.UnreadComments = 0; // очищение кэша наступит, когда прилетит upd от сервера
			beginOperation( sMarkerOperation );
			// This runs after the counter is zeroed, so listeners see the new unread total.
			updateMarkersUnreadedComments(); // оповещаем всех о том, что изменилось кол-во непросмотренных комментариев
		}

		/// <summary>
		/// Invokes the callback only when one was given. Exceptions thrown by the callback are not
		/// caught here.
		/// </summary>
		private void doAnswerTagsOp(Action<amazon.lib.ResultInfo> answer, amazon.lib.ResultInfo res) {
			if(answer != null)
				answer(res);
		}

		/// <summary>
		/// Tag operations are executed directly on the web layer and never pass through the local
		/// cache. On success, and only if the reply's project still equals the current
		/// projectReference, the operation is posted and tags are refreshed. The caller's answer is
		/// invoked in every case with the reply's result.
		/// </summary>
		private void beginOperationTags( SMarkerOperation operation, Action<amazon.lib.ResultInfo> answer ) {
			web.MarkerOperationExec( operation, (op) => {
				amazon.lib.ResultInfo res = op.ResInfo;
				if( res.IsOk && object.Equals( projectReference, op.projectReference ) ) {
					postOnMarkerOperation( op );
					endOperationTags( op );
				}
				doAnswerTagsOp( answer, res );
			} );
		}

		/// <summary>
		/// AddTags only refreshes the tag list. Delete and edit also start a full SyncList, unless
		/// syncList_execute is set or syncList_executed is not yet set.
		/// </summary>
		private void endOperationTags( SMarkerOperation op ) {
			switch( op.code ) {
			case SMarkerOperation.Code.AddTags:
				tagsUpdate();
				break;
			case SMarkerOperation.Code.DelTags:
			case SMarkerOperation.Code.EditTags:
				tagsUpdate();
				if( syncList_execute || ( !syncList_executed ) )
					return;
				SyncList( null, false );
				break;
			default:
				break;
			}
		}

		/// <summary>
		/// Adding tags needs CreateTag permission, checked with a null marker, and a cloud project.
		/// Failures are reported through answer, never thrown.
		/// </summary>
		public void RequestAddTags( List<string> tags, Action<amazon.lib.ResultInfo> answer ) {
			if( projectReference == null ) {
				doAnswerTagsOp( answer, new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError, "project closed", null ) );
				return;
			}
			if( !cache.IsEnable( null, Marker.OP.CreateTag ) || !projectReference.IsCloudProject() ) {
				doAnswerTagsOp( answer, new amazon.lib.ResultInfo( amazon.lib.Result.AccessDenied, null, null ) );
				return;
			}
			var operation = new SMarkerOperation {
				projectReference = projectReference,
				tags = tags,
				code = SMarkerOperation.Code.AddTags
			};

			beginOperationTags( operation, answer );
		}

		/// <summary>
		/// Editing and deleting tags need ManageIssueTagsAcrossProject instead of CreateTag.
		/// </summary>
		public void RequestEditTags( string oldTag, string newTag, Action<amazon.lib.ResultInfo> answer ) {
			if( projectReference == null ) {
				doAnswerTagsOp( answer, new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError, "project closed", null ) );
				return;
			}
			if( !cache.IsEnable( null, Marker.OP.ManageIssueTagsAcrossProject ) || !projectReference.IsCloudProject() ) {
				doAnswerTagsOp( answer, new amazon.lib.ResultInfo( amazon.lib.Result.AccessDenied, null, null ) );
				return;
			}
			// The old tag travels as a one-element tags list and the replacement as new_tag.
			var tags = new List<string> {
				oldTag
			};
			var operation = new SMarkerOperation {
				projectReference = projectReference,
				tags = tags,
				new_tag = newTag,
				code = SMarkerOperation.Code.EditTags
			};
			beginOperationTags( operation, answer );
		}

		public void RequestDelTags( List<string> tags, string newTag, Action<amazon.lib.ResultInfo> answer ) {
			if( projectReference == null ) {
				doAnswerTagsOp( answer, new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError, "project closed", null ) );
				return;
			}
			if( !cache.IsEnable( null, Marker.OP.ManageIssueTagsAcrossProject ) || !projectReference.IsCloudProject() ) {
				doAnswerTagsOp( answer, new amazon.lib.ResultInfo( amazon.lib.Result.AccessDenied, null, null ) );
				return;
			}
			// Deletion also carries newTag alongside the tags being removed.
			var operation = new SMarkerOperation {
				projectReference = projectReference,
				tags = tags,
				new_tag = newTag,
				code = SMarkerOperation.Code.DelTags
			};

			beginOperationTags( operation, answer );
		}
		
		/// <summary>
		/// Copies a file into the system temp directory under fileName, overwriting any existing
		/// file. On any rejection or exception it returns the source path, so callers always
		/// receive a usable path.
		/// </summary>
		private string tryCopyToTmp( string from, string fileName ) {
			try {
				string path = System.IO.Path.GetTempPath();
				if( string.IsNullOrEmpty( path ) ) path = Path.GetTempPath();
				// The base directory is normalised to end in exactly one separator. This keeps the
				// prefix test below from matching a sibling folder such as a temp path with extra
				// characters appended.
				string baseDir = Path.GetFullPath( path ).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) + Path.DirectorySeparatorChar;
				string toFile = Path.GetFullPath( Path.Combine( baseDir, fileName ) );
				// Names that resolve outside the temp directory, such as "../x", or that resolve
				// to the directory itself, are refused.
				if( !toFile.StartsWith( baseDir, StringComparison.Ordinal ) || toFile.Length == baseDir.Length ) {
					amazon.lib.Log.Write( "Attachment file name {0} is outside of {1}", fileName, baseDir );
					return from;
				}
				File.Copy( from, toFile, true );
				return toFile;
			}
			catch( System.Exception e ) {
				amazon.lib.Log.Write( "{0}", e.ToString() );
			}
			return from;
		}

		/// <summary>
		/// Delivers a local path to an attachment's original or small file through answer. It uses
		/// the cached copy when present and downloads into the cache path otherwise. Callback
		/// exceptions are logged and not rethrown.
		/// </summary>
		public void RequestAttachment( Marker marker, Marker.BaseAttachmentComment attachment, bool small, Action<amazon.lib.ResultInfo, string> answer, bool isCopyToTmp = false, ralveto.ProgressAsyncInterface progress = null ) {
			if( projectReference == null ) {
				if( answer != null ) {
					try {
						answer( new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError ), null );
					} catch( System.Exception e ) { 
						amazon.lib.Log.Write( "{0}", e.ToString() );
					}
				}
				return;
			}

			// The attachment must exist in the cached SMarker for this marker. Otherwise the
			// request fails with UnexpectedError and a null path.
			SMarker s_marker = cache.Get( marker.GUID );
			SMarker.Comment s_comment = null;
			if( s_marker != null )
				s_comment = s_marker.getComment( attachment.GUID );
			if( s_comment == null ) {
				if( answer != null ) {
					try {
						answer( new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError ), null );
					} catch( System.Exception e ) {
						amazon.lib.Log.Write( "{0}", e.ToString() );
					}
				}
				return;
			}

			// A request for the small version falls back to the original when the comment has no
			// small file.
			if( small )
				small = s_comment.ExistSmall();

			string full_path;
			// On a cache hit the answer is given synchronously. Otherwise it arrives later from
			// the download callback.
			if( cache.GetAttachmentFile( s_marker, s_comment, small, out full_path ) ) {
				if( answer != null ) {
					amazon.lib.ResultInfo res = amazon.lib.ResultInfo.Ok;
					string path = full_path;
					try {
						// The "small_" prefix keeps a small copy and an original copy of the same
						// attachment from overwriting each other in temp.
						if( isCopyToTmp ) {
							string fileName = s_comment.filename;
							if( small )
								fileName = "small_" + s_comment.filename;
							path = tryCopyToTmp( full_path, fileName );
						}
					}
					catch( System.Exception e ) {
						amazon.lib.Log.Write( "{0}", e.ToString() );
						path = null;
						res = new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError, e.Message, e );
					}
					try {
						answer( res, path );
					} catch( System.Exception e ) {
						amazon.lib.Log.Write( "{0}", e.ToString() );
					}
				}
			}
			else {
				// Downloads the chosen link straight into the cache path that GetAttachmentFile
				// reported.
				web.Request_DownloadFile(
					small ? s_comment.links.small : s_comment.links.original,
					full_path,
					(res) => {
						if( answer != null ) {
							string path = full_path;
							try {
								// A failed download reports a null path together with the
								// download's result.
								if( res.IsOk ) {
									if( isCopyToTmp ) {
										string fileName = s_comment.filename;
										if( small )
											fileName = "small_" + s_comment.filename;
										path = tryCopyToTmp( full_path, fileName );
									}
								}
								else {
									path = null;
								}
							}
							catch( System.Exception e ) {
								amazon.lib.Log.Write( "{0}", e.ToString() );
								path = null;
								res = new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError, e.Message, e );
							}
							try {
								answer( res, path );
							} catch( System.Exception e ) {
								amazon.lib.Log.Write( "{0}", e.ToString() );
							}
						}
					},
					progress
				);
			}
		}

		/// <summary>
		/// Each call returns a new download task bound to this API.
		/// </summary>
		public TaskAttachmentDowload NewTaskAttachmentDowload() { return new TaskAttachmentDowload( this ); }

		/// <summary>
		/// Fetches the marker's current snapshot. A missing project, marker or snapshot is answered
		/// with UnexpectedError.
		/// </summary>
		public void RequestSnapshot( Marker marker, bool small, Action<amazon.lib.ResultInfo, string, string, int> answer, ralveto.ProgressAsyncInterface progress = null ) {
			if( projectReference == null || marker == null || marker.snapshot == null ) {
				if( answer != null ) {
					try {
						answer( new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError ), null, null, 0 );
					} catch( System.Exception e ) {
						amazon.lib.Log.Write( "{0}", e.ToString() );
					}
				}
				return;
			}

			requestSnapshot( marker, marker.snapshot.create(), small, answer, progress );
		}

		/// <summary>
		/// Picks the snapshot that was in effect at the given comment and fetches it through
		/// requestSnapshot. All failures go through doAnswer, which never lets a callback exception
		/// escape.
		/// </summary>
		public void RequestSnapshot( Marker marker, Marker.Comment comment, bool small, Action<amazon.lib.ResultInfo, string, string, int> answer, ralveto.ProgressAsyncInterface progress = null ) {
			Action<amazon.lib.ResultInfo, string, string, int> doAnswer = delegate ( amazon.lib.ResultInfo resInfo, string path, string sub_markup, int sub_markup_type ) {
				if( answer != null ) {
					try {
						answer( resInfo, path, sub_markup, sub_markup_type );
					} catch( System.Exception e ) {
						amazon.lib.Log.Write( "{0}", e.ToString() );
					}
				}
			};
			if( projectReference == null || marker == null || comment == null || marker.orderComments == null ) {
				doAnswer( new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError ), null, null, 0 );
				return;
			}

			// The comment is located by GUID. An unknown comment fails at once.
			int commentIx = marker.orderComments.FindIndex( c => c.GUID == comment.GUID );
			if( commentIx == -1 ) {
				doAnswer( new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError ), null, null, 0 );
				return;
			}

			// найти сначала markups от markups или Diff до comment включительно,
			// если не нашли - от comment и дальше markups или Diff
			// если всё равно не нашли - то marker.snapshot
			for( int i = commentIx; i >= 0; --i ) {
				var c = marker.orderComments[i];
				if( c is Marker.MarkupsComment ) {
					var mc = c as Marker.MarkupsComment;
					string sub_markups = mc.sub_markups;
					if( string.IsNullOrEmpty( sub_markups ) )
						sub_markups = "snapshot.png";
					if( marker.snapshot != null && String.Equals( marker.snapshot.Filename, sub_markups ) ) {
						requestSnapshot( marker, marker.snapshot.create(), small, answer, progress );
						return;
					}
					// тогда ищем Diff, где Fields содержит Fields.Snapshot и nextComment_with_prev_marker.snapshot.filename равен sub_markups
					foreach( var c2 in marker.orderComments ) {
						if( c2 is Marker.DiffComment ) {
							var dc = c2 as Marker.DiffComment;
							if( (dc.Fields & Marker.Field.Snapshot) != 0 && dc.Prev != null && dc.Prev.snapshot != null && String.Equals( dc.Prev.snapshot.Filename, sub_markups ) ) {
								requestSnapshot( marker, dc.Prev.snapshot.create(), small, answer, progress );
								return;
							}
						}
					}
					// видимо это не НАШ markups - т.е. не является определяющим для данного comment
					doAnswer( new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError ), null, null, 0 );
					return;
				}
			}

			// With no markups at or before the target, the first later difference that changed the
			// snapshot is used. Its previous snapshot is the one that was shown at the target.
			// Example: for [text, text (target), diff with Snapshot], the diff's Prev snapshot is
			// fetched.
			for( int i = commentIx; i < marker.orderComments.Count; ++i ) {
				var c = marker.orderComments[i];
				if( c is Marker.DiffComment ) {
					var padiffc = c as Marker.DiffComment;
					if( (padiffc.Fields & Marker.Field.Snapshot) != 0 && padiffc.Prev != null && padiffc.Prev.snapshot != null ) {
						requestSnapshot( marker, padiffc.Prev.snapshot.create(), small, answer, progress );
						return;
					}
				}
			}

			// When no later change touched the snapshot, the current one was already in effect at
			// the target.
			if( marker.snapshot != null ) {
				requestSnapshot( marker, marker.snapshot.create(), small, answer, progress );
			}
			else {
				doAnswer( new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError ), null, null, 0 );
			}
		}

		/// <summary>
		/// Answers with a local path, the snapshot's filename and its sub_markups_type. It reads
		/// from the cache when possible and downloads into the cache path otherwise.
		/// </summary>
		private void requestSnapshot( Marker marker, SMarker.Snapshot snapshot, bool small, Action<amazon.lib.ResultInfo, string, string, int> answer, ralveto.ProgressAsyncInterface progress = null ) {
			if( projectReference == null ) {
				if( answer != null ) {
					try {
						answer( new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError ), null, null, 0 );
					} catch( System.Exception e ) {
						amazon.lib.Log.Write( "{0}", e.ToString() );
					}
				}
				return;
			}
			
			SMarker s_marker = cache.Get( marker.GUID );
			// The marker must also be present in the cache, since the cache decides the local file
			// path.
			if( s_marker == null || snapshot == null ) {
				if( answer != null ) {
					try {
						answer( new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError ), null, null, 0 );
					} catch( System.Exception e ) {
						amazon.lib.Log.Write( "{0}", e.ToString() );
					}
				}
				return;
			}

			string full_path;
			
			if( cache.GetSnapshotFile( s_marker, snapshot, small, out full_path ) ) {
				if( answer != null ) {
					try {
						answer( amazon.lib.ResultInfo.Ok, full_path, snapshot.filename, snapshot.sub_markups_type );
					} catch( System.Exception e ) {
						amazon.lib.Log.Write( "{0}", e.ToString() );
					}
				}
			}
			else {
				// A failed download reports a null path but still passes the snapshot's filename
				// and type.
				Action<amazon.lib.ResultInfo> doAnswer = ( res ) => {
					if( answer != null ) {
						try {
							answer( res, res.IsOk ? full_path : null, snapshot.filename, snapshot.sub_markups_type );
						} catch( System.Exception e ) {
							amazon.lib.Log.Write( "{0}", e.ToString() );
						}
					}
				};
				// When HostApp.textureMax2048 is set and the full-size image is wanted, the
				// "_2048x2048" variant of the original link is tried first.
				if( HostApp.textureMax2048 && snapshot.links.original != null && !small ) {
					web.Request_DownloadFile(
						snapshot.links.original + "_2048x2048",
						full_path,
						(res) => {
							// Only a Forbidden reply to the reduced variant leads to a second
							// request for the original link. Success or any other failure is
							// reported as is.
							if( res.IsOk || !( res.res == amazon.lib.Result.Forbidden ) ) {
								doAnswer( res );
							}
							else {
								web.Request_DownloadFile(
									snapshot.links.original,
									full_path,
									(_res) => {
										doAnswer( _res );
									},
									progress
								);
							}
						},
						progress
					);
				}
				else {
					web.Request_DownloadFile(
						small ? snapshot.links.small : snapshot.links.original,
						full_path,
						(res) => {
							doAnswer( res );
						},
						progress
					);
				}
			}
		}
		
		/// <summary>
		/// Each call returns a new snapshot download task bound to this API.
		/// </summary>
		public TaskSnapshotDowload NewTaskSnapshotDowload() { return new TaskSnapshotDowload( this ); }

		/// <summary>
		/// Delegates the download to project.RequestContent, passing max_size through unchanged.
		/// Every answer, including the early error, is queued on MainThreadActions rather than
		/// invoked directly.
		/// </summary>
		internal void RequestZENROVEXLink( Marker.ZENROVEXLink link, ralveto.Project.ZENROVEXLink.FileDownloadSrc src, Action<amazon.lib.ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, ralveto.ProgressAsyncInterface progress = null, long max_size = -1 ) {
			Action<amazon.lib.ResultInfo, string, ralveto.Project.CDEsCache.FileExt> doAnswer = delegate ( amazon.lib.ResultInfo resInfo, string path, ralveto.Project.CDEsCache.FileExt fileExt ) {
				if( answer != null ) {
					MainThreadActions.Add( () => {
						try {
							answer( resInfo, path, fileExt );
						} catch( System.Exception e ) {
							amazon.lib.Log.Write( "{0}", e.ToString() );
						}
					} );
				}
			};
			// A missing or disposed project, or a null link, fails without starting any request.
			if( project == null || project.IsDisposed || link == null ) {
				doAnswer( new amazon.lib.ResultInfo( amazon.lib.Result.UnexpectedError ), null, null );
				return;
			}

			project.RequestContent( link, src, doAnswer, progress, max_size: max_size );
		}

		internal TaskZENROVEXLinkDowload NewTaskZENROVEXLinkDowload() { return new TaskZENROVEXLinkDowload( this ); }
		
		/// <param name="comment">Комментарий, для которого нужно получить состояние маркера. null - текущее состояние маркера.</param>
		/// <returns>null в случае ошибки</returns>
		public Marker GetState( Marker marker, Marker.Comment comment, out Marker.Comment realComment ) {
			// realComment starts as the requested comment. It may be replaced below by the markups
			// comment that directly follows a view-changing difference.
			realComment = comment;
			// The marker must belong to this API's markersMap, and a non-null comment must appear
			// in orderComments, otherwise null is returned.
			if( projectReference == null || marker == null || marker.orderComments == null || !markersMap.ContainsKey( marker.GUID ) )
				return null;
			int commentIx = -1;
			if( comment != null ) {
				for( int i = 0; i < marker.orderComments.Count; ++i ) {
					if( marker.orderComments[i].GUID == comment.GUID ) {
						commentIx = i;
						break;
					}
				}
				if( commentIx == -1 )
					return null;
			}

			// Indices found in orderComments are used directly to index s_marker.comments, so the
			// two lists are relied on to be in the same order.
			var s_marker = cache.Get( marker.GUID );
			// The rebuild starts from the marker's current state, and the loop below rolls it
			// back.
			SMarker s_state = marker.create( false );
			Func<SMarker.Field, SMarker.Field, bool> hasField = delegate ( SMarker.Field diff, SMarker.Field field ) {
				return ( diff & field ) != 0;
			};
			// Walks the history backwards from the newest entry down to, but not including, the
			// target comment. Each difference entry restores the fields it changed from its stored
			// previous state. Example: with 5 comments and a target at index 2, entries 4 and 3
			// are undone. With a null comment the index stays at -1, so every entry is undone and
			// the state before the first change is returned.
			for( int i = s_marker.comments.Count - 1; i > commentIx; --i ) {
				var sc = s_marker.comments[i];
				// Only difference entries carry previous values. For each field flagged in
				// sc.differences, that field is replaced by the value stored in prev_marker, and
				// all other fields are left untouched.
				if( sc.type == SMarker.Comment.CommentType.Differences ) {
					if( hasField( sc.differences, SMarker.Field.Reporter ) ) {
						s_state.reporter = sc.prev_marker.reporter;
					}
					if( hasField( sc.differences, SMarker.Field.Lines ) ) {
						s_state.lines = sc.prev_marker.lines;
					}
					if( hasField( sc.differences, SMarker.Field.Title ) ) {
						s_state.title = sc.prev_marker.title;
					}
					if( hasField( sc.differences, SMarker.Field.Status ) ) {
						s_state.status = sc.prev_marker.status;
					}
					if( hasField( sc.differences, SMarker.Field.Priority ) ) {
						s_state.priority = sc.prev_marker.priority;
					}
					if( hasField( sc.differences, SMarker.Field.WatcherS ) ) {
						s_state.watchers = sc.prev_marker.watchers;
					}
					if( hasField( sc.differences, SMarker.Field.Visibility ) ) {
						s_state.visibility = sc.prev_marker.visibility;
					}
					if( hasField( sc.differences, SMarker.Field.Tags ) ) {
						s_state.tags = sc.prev_marker.tags;
					}
					if( hasField( sc.differences, SMarker.Field.Deadline ) ) {
						s_state.deadline = sc.prev_marker.deadline;
					}
					if( hasField( sc.differences, SMarker.Field.Assigned ) ) {
						s_state.assigned = sc.prev_marker.assigned;
					}
					if( hasField( sc.differences, SMarker.Field.Camera ) ) {
						s_state.camera = sc.prev_marker.camera;
					}
					if( hasField( sc.differences, SMarker.Field.Bind3d ) ) {
						s_state.bind3d = sc.prev_marker.bind3d;
					}
					if( hasField( sc.differences, SMarker.Field.Snapshot ) ) {
						s_state.snapshot = sc.prev_marker.snapshot;
					}
					if( hasField( sc.differences, SMarker.Field.Selections ) ) {
						s_state.selections = sc.prev_marker.selections;
					}
					if( hasField( sc.differences, SMarker.Field.Sectioncuts ) ) {
						s_state.sectioncuts = sc.prev_marker.sectioncuts;
					}
					if( hasField( sc.differences, SMarker.Field.Sheet ) ) {
						s_state.sheet = sc.prev_marker.sheet;
					}
					if( hasField( sc.differences, SMarker.Field.CompareSheet ) ) {
						s_state.compare_sheet = sc.prev_marker.compare_sheet;
					}
					if( hasField( sc.differences, SMarker.Field.Clash ) ) {
						s_state.clash = sc.prev_marker.clash;
					}
					if( hasField( sc.differences, SMarker.Field.VisSelect ) ) {
						s_state.vis_select = sc.prev_marker.vis_select;
					}
					if( hasField( sc.differences, SMarker.Field.ColorSelect ) ) {
						s_state.color_select = sc.prev_marker.color_select;
					}
					if( hasField( sc.differences, SMarker.Field.PhaseSelect ) ) {
						s_state.phase_select = sc.prev_marker.phase_select;
					}
					if( hasField( sc.differences, SMarker.Field.InternalProperties ) ) {
						s_state.internal_properties = sc.prev_marker.internal_properties;
					}
					if( hasField( sc.differences, SMarker.Field.StampColor ) ) {
						s_state.stamp_color = sc.prev_marker.stamp_color;
					}
					if( hasField( sc.differences, SMarker.Field.StampAbbr ) ) {
						s_state.stamp_abbr = sc.prev_marker.stamp_abbr;
					}
					if( hasField( sc.differences, SMarker.Field.StampScale ) ) {
						s_state.stamp_scale = sc.prev_marker.stamp_scale;
					}
					if( hasField( sc.differences, SMarker.Field.Pin ) ) {
						s_state.pin = sc.prev_marker.pin;
					}
					if( hasField( sc.differences, SMarker.Field.Procore ) ) {
						s_state.procore = sc.prev_marker.procore;
					}
					if( hasField( sc.differences, SMarker.Field.ZENROVEXLinks ) ) {
						s_state.zenrovex_links = sc.prev_marker.zenrovex_links;
					}
				}
			}

			// A difference that changed the camera, snapshot or sheet and is directly followed by
			// a markups entry is treated as owning that markup. Example: target at index 3 with a
			// markups entry at 4 gives the state those markups, and realComment becomes comment 4.
			if( comment is Marker.DiffComment && commentIx + 1 < s_marker.comments.Count ) {
				var padiffc = comment as Marker.DiffComment;
				if( ( padiffc.Fields & ( Marker.Field.Camera | Marker.Field.Snapshot | Marker.Field.Sheet ) ) != 0 ) {
					var pc = s_marker.comments[commentIx + 1];
					if( pc.type == SMarker.Comment.CommentType.Markups ) {
						s_state.markups = pc.markups;
						s_state.markups_comment_guid = pc.guid;
						s_state.markups_comment_GUID = pc.GUID;
						realComment = marker.orderComments[commentIx + 1];
						return new Marker( s_state );
					}
				}
			}

			// Otherwise the state takes the newest markups entry at or before the target, if there
			// is one.
			if( comment != null ) {
				for( int i = commentIx; i >= 0; --i ) {
					var pc = s_marker.comments[i];
					if( pc.type == SMarker.Comment.CommentType.Markups ) {
						s_state.markups = pc.markups;
						s_state.markups_comment_guid = pc.guid;
						s_state.markups_comment_GUID = pc.GUID;
						break;
					}
				}
			} else {
				// For a null comment, the first markups entry in list order is used.
				foreach( var sc in s_marker.comments ) {
					if( sc.type == SMarker.Comment.CommentType.Markups ) {
						s_state.markups = sc.markups;
						s_state.markups_comment_guid = sc.guid;
						s_state.markups_comment_GUID = sc.GUID;
						break;
					}
				}
			}

			return new Marker( s_state );
		}

		/// <summary>
		/// Returns the union of fields changed by entries after the earlier comment, up to and
		/// including the later one, whichever order they are passed in. Example: indices 1 and 4
		/// combine entries 2, 3 and 4, with markups comments adding Markups. Equal or unknown
		/// comments give None.
		/// </summary>
		public Marker.Field GetChanges( Marker marker, Marker.Comment c0, Marker.Comment c1 ) {
			if( projectReference == null || marker == null || c0 == null || c1 == null || marker.orderComments == null || c0.GUID == c1.GUID || !markersMap.ContainsKey( marker.GUID ) )
				return Marker.Field.None;
			int c0_ix = marker.orderComments.FindIndex( ( c ) => c.GUID == c0.GUID );
			int c1_ix = marker.orderComments.FindIndex( ( c ) => c.GUID == c1.GUID );
			if( c0_ix == -1 || c1_ix == -1 )
				return Marker.Field.None;
			if( c0_ix > c1_ix ) {
				int t = c0_ix;
				c0_ix = c1_ix;
				c1_ix = t;
			}

			Marker.Field ret = Marker.Field.None;
			for( int i = c0_ix + 1; i <= c1_ix; ++i ) {
				var c = marker.orderComments[i];
				if( c is Marker.DiffComment )
					ret |= ( c as Marker.DiffComment ).Fields;
				else if( c is Marker.MarkupsComment )
					ret |= Marker.Field.Markups;
			}

			return ret;
		}

		// Отправляем и кэшируем
		// Начинаем операцию работы с сервером
		private void beginOperation(SMarkerOperation op) {
			// The creation time is UTC shifted by LocalClockOffset.
			op.created = DateTime.UtcNow.AddSeconds( ralveto.Utils.LocalClockOffset );

			// начнем операцию в кэше - в любом случае можно начать запрашивать у него данные
			cache.OperationExec( op );
			disposeStreams( op );
			
			// начнем процессы добавления этой операции на сервер
			if( projectReference.IsCloudProject() )
				uploadStep();
		}

		// Iss 26185 - если был налит тяжелый снапшот и после этого ОК, то нужно удалить поток,
		// иначе он держит исходный снапшот
		private void disposeStreams( SMarkerOperation op ) {
			// Releases snapshot streams for Create and Change and attachment streams for
			// AddComments. Dispose exceptions are swallowed, and each field is nulled so the
			// operation no longer refers to the data.
			if( ( op.code == SMarkerOperation.Code.Create || op.code == SMarkerOperation.Code.Change ) && op.in_marker != null && op.in_marker.snapshot != null ) {
				if( op.in_marker.snapshot.data_original != null ) {
					try {
						op.in_marker.snapshot.data_original.Dispose();
					} catch {
					}
					op.in_marker.snapshot.data_original = null;
				}
				if( op.in_marker.snapshot.data_small != null ) {
					try {
						op.in_marker.snapshot.data_small.Dispose();
					} catch {
					}
					op.in_marker.snapshot.data_small = null;
				}
			}
			if( op.code == SMarkerOperation.Code.AddComments && op.in_comments != null ) {
				foreach( SMarker.Comment sc in op.in_comments ) {
					if( sc.data_original != null ) {
						try {
							sc.data_original.Dispose();
						} catch {
						}
						sc.data_original = null;
					}
					if( sc.data_small != null ) {
						try {
							sc.data_small.Dispose();
						} catch {
						}
						sc.data_small = null;
					}
				}
			}
		}
	} // class MarkerAPI 
} // namespace vim

/*
 * Fills each recycler row for a DbDeviceEvent record by hand after the MvvmCross base binding
 * runs, setting its time, name, translated log value and a coloured type label. Whenever a new
 * items source is set, it scrolls the recycler view given at construction back to the top, so a
 * refreshed list starts at its first entry.
 */
using Android.Content.PM;
using Android.Graphics;
using Android.Mtp;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using AndroidX.RecyclerView.Widget;
using Led.Common.Converters;
using Led.Common.Helper;
using Led.Common.Model.DB;
using Led.Common.Resources;
using MvvmCross.AdvancedRecyclerView;
using MvvmCross.Binding.Extensions;
using MvvmCross.DroidX.RecyclerView;
using System.Collections;
using System.Collections.Generic;
using System;
using MvvmCross.Platforms.Android.Binding.BindingContext;

namespace Led.Droid.View.Diagnostics
{
    public class DiagnosticsEventsRealmRecyclerAdapter : MvxRecyclerAdapter
    {
        /// <summary>
        /// Used only to reset the scroll position; it stays null when the parameterless or JNI
        /// constructor is used, and the null-conditional call in SetItemsSource allows for that.
        /// </summary>
        private readonly MvxRecyclerView _recyclerView;

        public DiagnosticsEventsRealmRecyclerAdapter()
        {
        }

        public DiagnosticsEventsRealmRecyclerAdapter(IMvxAndroidBindingContext bindingContext, MvxRecyclerView recyclerView)
            : base(bindingContext)
        {
            _recyclerView = recyclerView;
        }

        /// <summary>
        /// Constructor the Android runtime calls to create the managed peer for an existing Java
        /// object.
        /// </summary>
        public DiagnosticsEventsRealmRecyclerAdapter(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        protected override void SetItemsSource(IEnumerable value)
        {
            // The base call installs the new items first, so the scroll that follows acts on the
            // new list.
            base.SetItemsSource(value);

            _recyclerView?.ScrollToPosition(0);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // The base binding runs first, so the text and colours set below replace anything it
            // wrote to these views.
            base.OnBindViewHolder(holder, position);

            var item = ItemsSource.ElementAt(position) as DbDeviceEvent;
            // The stored timestamp is turned into a local-time string before display.
            holder.ItemView.FindViewById<TextView>(Resource.Id.time).Text = DateTimeToLocalStringHelper.ConvertToLocalString(item.DateTime.DateTime);
            holder.ItemView.FindViewById<TextView>(Resource.Id.name).Text = item.Name;
            holder.ItemView.FindViewById<TextView>(Resource.Id.log).Text = EventValueTranslator.Translate(item.LogValue);

            var typeTextView = holder.ItemView.FindViewById<TextView>(Resource.Id.type);
            // Type 0 shows as an error in red and type 1 as an event in orange, with colours
            // resolved from resources through the row's context; this method leaves the type view
            // unchanged for any other value.
            switch (item.Type)
            {
                case 0:
                    typeTextView.Text = StringRes.Error;
                    typeTextView.SetTextColor(new Color(ContextCompat.GetColor(holder.ItemView.Context, Resource.Color.red)));
                    break;
                case 1:
                    typeTextView.Text = StringRes.Event;
                    typeTextView.SetTextColor(new Color(ContextCompat.GetColor(holder.ItemView.Context, Resource.Color.orange)));
                    break;
            }
        }
    }
}
